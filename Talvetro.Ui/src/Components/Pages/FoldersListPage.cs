/*
 * Renders the root route's empty state: an icon, a title, a description, a primary button that
 * opens the folder picker, and keyboard shortcut hints. Before showing it, the page asks the
 * dispatcher where the app should start. It either redirects to a session to resume, or it marks
 * the agent status as off and stays on this page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Cqrs;
using Talvetro.Operations.State;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Pages;

[Route("/")]
public class FoldersListPage : ComponentBase
{
    /// <summary>
    /// The markup constants are inserted through AddMarkupContent, so they go into the page as raw
    /// HTML without encoding; they must stay well-formed.
    /// </summary>
    private const string MarkMarkup =
        "<div class=\"te-mark\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" fill=\"none\"><circle cx=\"12\" cy=\"12\" r=\"6.1\" stroke=\"currentColor\" stroke-width=\"1.9\"></circle>\n"
        + "            <circle cx=\"12\" cy=\"12\" r=\"2.05\" fill=\"currentColor\"></circle>\n"
        + "            <path d=\"M12 3v2.3M12 18.7V21M3 12h2.3M18.7 12H21\" stroke=\"currentColor\" stroke-width=\"1.9\" stroke-linecap=\"round\"></path></svg></div>\n    ";

    private const string TitleMarkup =
        "<div class=\"te-title\">Start a session with Talvetro</div>\n    ";

    private const string SubtitleMarkup =
        "<div class=\"te-sub\">\n"
        + "        Pick a workspace folder and Talvetro opens an agent session there — its terminal UI\n"
        + "        streams right here. Close the tab to detach; quit the agent to exit.\n"
        + "    </div>\n    ";

    private const string TipsMarkup =
        "<div class=\"te-tips\"><span><kbd>⌘N</kbd> New</span>\n"
        + "        <span><kbd>⌘,</kbd> Settings</span></div>";

    [Inject]
    private PickerState Picker { get; set; } = null!;

    [Inject]
    private SessionStatusState SessionStatus { get; set; } = null!;

    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    [Inject]
    private IDispatcher Dispatcher { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers must be fixed literals per source position so that Blazor's diffing can
        // match frames across renders; each RenderFragment starts its own numbering at 0.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Talvetro")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pane-empty");
        builder.AddMarkupContent(5, MarkMarkup);
        builder.AddMarkupContent(6, TitleMarkup);
        builder.AddMarkupContent(7, SubtitleMarkup);

        builder.OpenComponent<Button>(8);
        builder.AddComponentParameter(9, "Variant", ButtonVariant.Primary);
        builder.AddComponentParameter(10, "Class", "te-cta");
        // Created with this as receiver, so the page re-renders after the click handler runs.
        builder.AddComponentParameter(11, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Picker.Open()));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Glyph>(0);
            content.AddComponentParameter(1, "Name", "folder");
            content.AddComponentParameter(2, "Size", 15);
            content.CloseComponent();
            content.AddMarkupContent(3, " Select a workspace…");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(13, "\n    ");
        builder.AddMarkupContent(14, TipsMarkup);
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        InitialRoute route = await Dispatcher.SendAsync(new ResolveInitialRouteQuery());
        // A resume flag without a session path falls through and is treated like a fresh start.
        if (route.ResumeSession && route.SessionPath != null)
        {
            // EscapeDataString also encodes slashes, so "/home/a b" becomes
            // "/session/%2Fhome%2Fa%20b" and fits in a single route segment.
            string url = "/session/" + Uri.EscapeDataString(route.SessionPath);
            // The agent query parameter is added only when an agent id is present.
            if (route.AgentId != null)
                url += "?agent=" + Uri.EscapeDataString(route.AgentId);
            Nav.NavigateTo(url);
            // Returning here keeps the status from being set to Off while navigation to the
            // session is under way.
            return;
        }
        SessionStatus.Set(AgentStatus.Off);
    }
}
