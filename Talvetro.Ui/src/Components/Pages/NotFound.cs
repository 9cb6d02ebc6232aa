/*
 * Shows a not-found page inside MainLayout at "/not-found". It renders a warning icon, a message,
 * and a button that returns to the root route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Ui.Components.Layout;

namespace Talvetro.Ui.Components.Pages;

[Layout(typeof(MainLayout))]
[Route("/not-found")]
public class NotFound : ComponentBase
{
    [Inject]
    private NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Talvetro — Not found")));
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pane-empty");

        // The icon sits in a wrapper with the shared mark styling plus a warn modifier;
        // aria-hidden keeps screen readers from announcing the decorative glyph.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "te-mark warn");
        builder.AddAttribute(7, "aria-hidden", "true");
        builder.OpenComponent<Glyph>(8);
        builder.AddComponentParameter(9, "Name", "warn");
        builder.AddComponentParameter(10, "Size", 26);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(11, "\n    ");
        // Inserted as raw markup, so the apostrophe and tags are emitted as written rather than
        // encoded.
        builder.AddMarkupContent(12, "<div class=\"te-title\">Page not found</div>\n    ");
        builder.AddMarkupContent(13, "<div class=\"te-sub\">The page you're looking for doesn't exist.</div>\n    ");

        builder.OpenComponent<Button>(14);
        builder.AddComponentParameter(15, "Variant", ButtonVariant.Primary);
        builder.AddComponentParameter(16, "Class", "te-cta");
        builder.AddComponentParameter(17, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Nav.NavigateTo("/")));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<Glyph>(0);
            content.AddComponentParameter(1, "Name", "folder");
            content.AddComponentParameter(2, "Size", 15);
            content.CloseComponent();
            // AddContent encodes this as plain text, unlike the markup strings used above.
            content.AddContent(3, " Back to Talvetro");
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
