using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Preview;

/// <summary>
/// Inline entry that claims a domain label and binds it to a port. <see cref="Folder"/> is the
/// row's bound folder, used for duplicate detection.
/// </summary>
public class ClaimEntry : ComponentBase
{
    // Scope attribute of the component's isolated stylesheet.
    private const string Scope = "b-4u6ck8ihsz";

    /// <summary>The reserved label being claimed.</summary>
    [Parameter, EditorRequired] public PreviewSlot Slot { get; set; } = default!;

    /// <summary>All slots, for the duplicate-port check.</summary>
    [Parameter] public IReadOnlyList<PreviewSlot> Slots { get; set; } = System.Array.Empty<PreviewSlot>();

    /// <summary>The row's bound folder; a port is a duplicate only against a different folder.</summary>
    [Parameter] public string? Folder { get; set; }

    /// <summary>The server's domain suffix (leading dot), used to build the host-axis preview URL.</summary>
    [Parameter] public string DomainSuffix { get; set; } = "";

    /// <summary>Focus the port field once on mount.</summary>
    [Parameter] public bool AutoFocus { get; set; }

    /// <summary>Raised with (slot id, port) when the user confirms a valid claim.</summary>
    [Parameter] public EventCallback<(string SlotId, int Port)> OnClaim { get; set; }

    /// <summary>Raised when the user presses Escape.</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    private ElementReference _input;
    private string _port = "";
    private bool _focused;

    /// <summary>
    /// Null when empty or when the digits overflow int. Leading zeros parse, so "08080" gives 8080.
    /// </summary>
    private int? PortN => int.TryParse(_port, out var p) ? p : null;

    /// <summary>
    /// Port 0 is excluded, as is anything above 65535.
    /// </summary>
    private bool InRange => PortN is >= 1 and <= 65535;

    // Duplicate = the port is bound to a *different* claimed slot's project.
    private PreviewSlot? Taken
        => !InRange
            ? null
            : Slots.FirstOrDefault(s => s.BoundFolder != null && s.Port == PortN && !string.Equals(s.BoundFolder, Folder, System.StringComparison.Ordinal));

    private bool Valid => InRange && Taken is null;

    /// <summary>The host-axis proxy host for a claimed slot — <c>{label}.{domain}</c>, no scheme or path.</summary>
    private string HostFor(PreviewSlot s) => s.Label + "." + TrimmedSuffix;

    /// <summary>The domain suffix with its leading dot(s) trimmed, for rendering <c>label.{suffix}</c>.</summary>
    private string TrimmedSuffix => DomainSuffix.TrimStart('.');

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pv-claim");
        // Every element carries the scope attribute, including the ones in raw markup strings, or
        // the isolated styles would not match them.
        builder.AddAttribute(2, Scope);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "pv-claim-row");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "pv-claim-host");
        builder.AddAttribute(8, Scope);
        builder.OpenComponent<Glyph>(9);
        builder.AddComponentParameter(10, "Name", "globe");
        builder.AddComponentParameter(11, "Size", 12);
        builder.CloseComponent();
        builder.AddContent(12, " ");
        // Label "app" with suffix ".dev.test" shows "app.dev.test". An empty suffix leaves a
        // trailing dot.
        builder.AddContent(13, HostFor(Slot));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "pv-claim-arrow");
        builder.AddAttribute(17, Scope);
        builder.OpenComponent<Glyph>(18);
        builder.AddComponentParameter(19, "Name", "arrow-right");
        builder.AddComponentParameter(20, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(21, "\n        ");

        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "pv-claim-pwrap");
        builder.AddAttribute(24, Scope);
        builder.AddMarkupContent(25, "<span class=\"pv-claim-pfx\" " + Scope + ">port</span>\n            ");
        builder.OpenElement(26, "input");
        builder.AddAttribute(27, "class", "pv-claim-input");
        builder.AddAttribute(28, "value", _port);
        builder.AddAttribute(29, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
        builder.AddAttribute(30, "inputmode", "numeric");
        builder.AddAttribute(31, "spellcheck", "false");
        builder.AddAttribute(32, "placeholder", "5173");
        builder.AddAttribute(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Keeps Enter and Escape from reaching key handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(34, "onkeydown", true);
        builder.AddAttribute(35, Scope);
        builder.AddElementReferenceCapture(36, value => _input = value);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(37, "\n        ");

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "pv-claim-go");
        builder.AddAttribute(40, "disabled", !Valid);
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
        builder.AddAttribute(42, Scope);
        builder.AddContent(43, "Claim");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(44, "\n    ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "pv-claim-hint");
        builder.AddAttribute(47, Scope);
        // Only a taken port shows an error. An empty or out-of-range port still shows the plain
        // hint.
        if (Taken is not null)
            builder.AddMarkupContent(48, "<span class=\"pv-claim-err\" " + Scope + ">Port already claimed by another slot</span>");
        else
            builder.AddMarkupContent(49, "<span " + Scope + ">Enter the port your dev server runs on.</span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Strips everything but digits, and the next render writes the stripped text back through
    /// "value", so typed letters vanish. char.IsDigit also keeps non-ASCII digits, which
    /// int.TryParse rejects, leaving PortN null.
    /// </summary>
    private void OnInput(ChangeEventArgs e) =>
        _port = new string((e.Value?.ToString() ?? "").Where(char.IsDigit).ToArray());

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter") await Submit();
        else if (e.Key == "Escape") await OnCancel.InvokeAsync();
    }

    private async Task Submit()
    {
        // Re-checks Valid, so Enter does nothing when the disabled button would refuse the claim.
        if (Valid && PortN is { } p) await OnClaim.InvokeAsync((Slot.Id, p));
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus the port field once when requested.
        if (AutoFocus && !_focused)
        {
            // Set before the await so a render that happens during focusing cannot focus again,
            // and a failed attempt is not retried.
            _focused = true;
            try { await _input.FocusAsync(); } catch { /* input not mounted / not interactive */ }
        }
    }
}
