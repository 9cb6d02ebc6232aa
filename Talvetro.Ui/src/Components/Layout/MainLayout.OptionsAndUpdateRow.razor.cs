/*
 * Supplies MainLayout with static choice tables and a few derived constants (database engine,
 * theme, surface and density options, an accent palette, a DNS-label pattern, the displayed app
 * version, a settings-tab record), and defines UpdateAboutRow, a self-contained component for the
 * updater. UpdateAboutRow subscribes to the injected updater's Changed event when initialized and
 * unsubscribes on Dispose; each notification triggers a re-render. Each render reads the updater's
 * State once, and two consecutive branches on its Status choose the status message and the action
 * area. The buttons start CheckAsync, DownloadAsync or ApplyAndRestart without awaiting them, so
 * results reach the UI only through later Changed notifications.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Components.Enums;

namespace Talvetro.Ui.Components.Layout;

public partial class MainLayout : LayoutComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Choices for the database engine segmented control; each option pairs a lowercase string with
    /// a capitalised display string, so code comparing against the selection should match the case
    /// exactly.
    /// </summary>
    private static readonly Segmented<string>.Option[] DbEngineOpts =
    [
        new("postgres", "Postgres"),
        new("sqlite", "SQLite"),
    ];

    // Preview subdomain labels are DNS labels: lowercase alphanumerics + dashes, no
    // leading/trailing dash.
    private static readonly Regex PvDnsLabel =
        new(@"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.Compiled);

    /// <summary>
    /// Prefers the entry assembly and falls back to this component's assembly when GetEntryAssembly
    /// returns null. The informational version falls back to "0.0.0" when absent, and everything
    /// from the first '+' is dropped, e.g. "1.4.2+abc123" becomes "1.4.2"; a version with no '+'
    /// passes through unchanged.
    /// </summary>
    private static readonly string AppVersion =
        ((Assembly.GetEntryAssembly() ?? typeof(MainLayout).Assembly)
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    // Accent palette.
    private static readonly (string Id, string Color)[] Accents = [
        ("emerald", "#45d68b"),
        ("amber",   "#e3b341"),
        ("cyan",    "#46c8d8"),
        ("violet",  "#9d7bf0"),
        ("coral",   "#ec6a5e"),
    ];

    /// <summary>
    /// Three theme choices; "system" sits beside the explicit dark and light modes.
    /// </summary>
    private static readonly Segmented<string>.Option[] ThemeOpts = [
        new("system", "System"), new("dark", "Dark"), new("light", "Light")];
    /// <summary>
    /// Surface choices use the same lowercase text for both strings of each option.
    /// </summary>
    private static readonly Segmented<string>.Option[] SurfaceOpts = [
        new("ink", "ink"), new("slate", "slate"), new("carbon", "carbon")];
    /// <summary>
    /// Density choices, ordered from tightest to loosest spacing, again with identical strings in
    /// each pair.
    /// </summary>
    private static readonly Segmented<string>.Option[] DensityOpts = [
        new("compact", "compact"), new("regular", "regular"), new("comfy", "comfy")];

    /// <summary>
    /// Describes one settings tab; as a sealed record, two tabs with equal Id, Label and Icon
    /// compare equal.
    /// </summary>
    private sealed record SettingsTab(string Id, string Label, string Icon);
}

/// <summary>
/// Self-contained Settings → About block: shows the updater state and drives an
/// explicit check and the download → restart-to-apply flow. Renders nothing when
/// the updater is not supported, so the rest of the About tab is unaffected.
/// </summary>
public class UpdateAboutRow : ComponentBase, IDisposable
{
    /// <summary>
    /// The integer passed first to each builder call is the renderer's sequence number for that
    /// position and is used to diff renders, so each one must stay a fixed constant tied to its
    /// place in the tree; reusing or shuffling them can make the renderer match the wrong nodes.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // When the updater reports no support, nothing at all is emitted, leaving no empty wrapper
        // in the About tab.
        if (Updater.IsSupported)
        {
            // State is read once into a local, and both status branches and the progress bar below
            // render from this one value.
            var upd = Updater.State;

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "set-field");
            __builder.AddMarkupContent(2, "<span class=\"set-label\">Software updates</span>\n        ");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "upd-row");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "upd-status");
            __builder.OpenComponent<Talvetro.Components.StatusDot>(7);
            // The dot's tone comes from DotTone, and it pulses only while downloading or
            // verifying.
            __builder.AddComponentParameter(8, "Tone", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(DotTone(upd.Status)));
            __builder.AddComponentParameter(9, "Pulse", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck((upd.Status == Talvetro.Services.UpdateStatus.Downloading) || (upd.Status == Talvetro.Services.UpdateStatus.Verifying)));
            __builder.CloseComponent();
            __builder.AddMarkupContent(10, "\n                ");
            __builder.OpenElement(11, "span");
            // Failed adds "is-err"; every other status leaves the class as "upd-result " with a
            // trailing space.
            __builder.AddAttribute(12, "class", "upd-result " + (((upd.Status == Talvetro.Services.UpdateStatus.Failed) ? ("is-err") : ("")) ));
            // Checking, UpToDate, Available, Downloading, Verifying, Ready and Failed each get
            // their own message; any other status, such as Idle, shows the last check in local
            // short-time format or "Not checked yet" when there is none.
            var __switch = upd.Status;

            if ((__switch == Talvetro.Services.UpdateStatus.Checking))
            {
                __builder.AddMarkupContent(13, "Checking…");
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.UpToDate))
            {
                __builder.OpenComponent<Talvetro.Components.Glyph>(14);
                __builder.AddComponentParameter(15, "Name", "check");
                __builder.AddComponentParameter(16, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(12));
                __builder.CloseComponent();
                __builder.AddMarkupContent(17, " You\'re up to date — v");
                // When no latest version is known, the current version is shown instead, so the
                // line still reads as a complete version.
                __builder.AddContent(18, upd.LatestVersion ?? upd.CurrentVersion);
                __builder.AddContent(19, " is the latest");
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Available))
            {
                __builder.AddMarkupContent(20, "A newer version is available — v");
                __builder.AddContent(21, upd.CurrentVersion);
                __builder.AddMarkupContent(22, " → v");
                __builder.AddContent(23, upd.LatestVersion);
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Downloading))
            {
                __builder.AddContent(24, "Downloading v");
                __builder.AddContent(25, upd.LatestVersion);
                __builder.AddMarkupContent(26, "…");
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Verifying))
            {
                __builder.AddContent(27, "Verifying v");
                __builder.AddContent(28, upd.LatestVersion);
                __builder.AddMarkupContent(29, "…");
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Ready))
            {
                __builder.AddContent(30, "v");
                __builder.AddContent(31, upd.LatestVersion);
                // Passed as markup, so "&amp;" renders as a single ampersand; passing it as plain
                // content would print the entity text literally.
                __builder.AddMarkupContent(32, " downloaded &amp; verified — restart to finish");
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Failed))
            {
                // The warning glyph is followed by the updater's Error text; if Error is null,
                // only the glyph and a space appear.
                __builder.OpenComponent<Talvetro.Components.Glyph>(33);
                __builder.AddComponentParameter(34, "Name", "warn");
                __builder.AddComponentParameter(35, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(12));
                __builder.CloseComponent();
                __builder.AddContent(36, " ");
                __builder.AddContent(37, upd.Error);
            }
            else
            {
                // Idle
                __builder.AddContent(38, upd.LastChecked is { } lastChecked ? $"Last checked: {lastChecked.LocalDateTime:t}" : "Not checked yet");
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\n            ");
            __builder.OpenElement(40, "div");
            __builder.AddAttribute(41, "class", "upd-action");
            // The same local is reassigned to the unchanged status so a second branch can choose
            // the action control.
            __switch = upd.Status;

            if ((__switch == Talvetro.Services.UpdateStatus.Checking))
            {
                // While a check runs, the button is disabled and has no click handler, so no
                // second check can be started from this row.
                __builder.OpenComponent<Talvetro.Components.Button>(42);
                __builder.AddComponentParameter(43, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Talvetro.Components.Enums.ButtonVariant.Soft));
                __builder.AddComponentParameter(44, "Disabled", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(true));
                __builder.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddMarkupContent(46, "Checking…");
                }
                ));
                __builder.CloseComponent();
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Available))
            {
                __builder.OpenComponent<Talvetro.Components.Button>(47);
                __builder.AddComponentParameter(48, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Talvetro.Components.Enums.ButtonVariant.Primary));
                // Available is the only state that offers a download; the click goes through
                // StartDownload.
                __builder.AddComponentParameter(49, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, StartDownload)));
                __builder.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(51, "Update now");
                }
                ));
                __builder.CloseComponent();
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Downloading) || (__switch == Talvetro.Services.UpdateStatus.Verifying))
            {
                __builder.OpenElement(52, "span");
                __builder.AddAttribute(53, "class", "upd-mini-prog");
                __builder.OpenElement(54, "span");
                __builder.AddAttribute(55, "class", "ub-bar");
                __builder.OpenElement(56, "span");
                __builder.AddAttribute(57, "class", "ub-bar-fill");
                // Verifying forces a full bar; otherwise the width follows ProgressPercent, e.g.
                // 37 yields "width:37%". No clamping is applied here, so the value is used exactly
                // as the updater reports it.
                __builder.AddAttribute(58, "style", "width:" + (((upd.Status == Talvetro.Services.UpdateStatus.Verifying) ? (100) : (upd.ProgressPercent))) + "%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(59, "\n                            ");
                __builder.OpenElement(60, "span");
                __builder.AddAttribute(61, "class", "ub-pct");
                // The label mirrors the bar: "verify" during verification, otherwise the
                // percentage such as "37%".
                __builder.AddContent(62, ((upd.Status == Talvetro.Services.UpdateStatus.Verifying) ? ("verify") : ($"{upd.ProgressPercent}%")) );
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Ready))
            {
                __builder.OpenComponent<Talvetro.Components.Button>(63);
                __builder.AddComponentParameter(64, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Talvetro.Components.Enums.ButtonVariant.Primary));
                // Ready is the only state that offers a restart; the handler calls ApplyAndRestart
                // directly rather than through a helper.
                __builder.AddComponentParameter(65, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, () => Updater.ApplyAndRestart())));
                __builder.AddAttribute(66, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.AddContent(67, "Restart to update");
                }
                ));
                __builder.CloseComponent();
            }
            else if ((__switch == Talvetro.Services.UpdateStatus.Failed))
            {
                __builder.OpenComponent<Talvetro.Components.Button>(68);
                __builder.AddComponentParameter(69, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Talvetro.Components.Enums.ButtonVariant.Soft));
                // Retry simply runs a new check, the same action the idle button offers.
                __builder.AddComponentParameter(70, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, Check)));
                __builder.AddAttribute(71, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<Talvetro.Components.Glyph>(72);
                    __builder2.AddComponentParameter(73, "Name", "refresh");
                    __builder2.AddComponentParameter(74, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(13));
                    __builder2.CloseComponent();
                    __builder2.AddContent(75, " Retry");
                }
                ));
                __builder.CloseComponent();
            }
            else
            {
                // Idle / UpToDate
                __builder.OpenComponent<Talvetro.Components.Button>(76);
                // Idle, UpToDate and any status not matched above fall here and offer a manual
                // check.
                __builder.AddComponentParameter(77, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Talvetro.Components.Enums.ButtonVariant.Soft));
                __builder.AddComponentParameter(78, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<MouseEventArgs>(this, Check)));
                __builder.AddAttribute(79, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    __builder2.OpenComponent<Talvetro.Components.Glyph>(80);
                    __builder2.AddComponentParameter(81, "Name", "refresh");
                    __builder2.AddComponentParameter(82, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(13));
                    __builder2.CloseComponent();
                    __builder2.AddContent(83, " Check for updates");
                }
                ));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(84, "\n        ");
            __builder.OpenElement(85, "span");
            __builder.AddAttribute(86, "class", "upd-helper");
            __builder.AddMarkupContent(87, "\n            Checks on launch and on demand; downloads are verified (signature + checksum) and applied on\n            restart. Your data in ");
            __builder.OpenElement(88, "code");
            // Shows the configured state directory from the injected options inside a code
            // element.
            __builder.AddContent(89, Options.Value.StateDir);
            __builder.CloseElement();
            __builder.AddMarkupContent(90, " is preserved.\n        ");
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Subscribing here pairs with the unsubscribe in Dispose; together they bound the period in
    /// which updater events can reach this instance.
    /// </summary>
    protected override void OnInitialized() => Updater.Changed += OnUpdaterChanged;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so a Changed event raised
    /// off that context still re-renders correctly; the returned task is discarded.
    /// </summary>
    private void OnUpdaterChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Fire-and-forget: the task is not awaited, so any exception it carries is not observed here,
    /// and progress is seen only through State and Changed.
    /// </summary>
    private void Check() => _ = Updater.CheckAsync();

    /// <summary>
    /// Also fire-and-forget; the bar and percentage update only as the updater raises Changed.
    /// </summary>
    private void StartDownload() => _ = Updater.DownloadAsync();

    /// <summary>
    /// Maps status to the dot colour: settled outcomes share Running, in-flight transfer and
    /// verification use Transitioning, Failed uses Error, and Idle, Checking and anything else fall
    /// back to Idle.
    /// </summary>
    private static StatusTone DotTone(Talvetro.Services.UpdateStatus status) => status switch
    {
        Talvetro.Services.UpdateStatus.UpToDate => StatusTone.Running,
        Talvetro.Services.UpdateStatus.Available => StatusTone.Running,
        Talvetro.Services.UpdateStatus.Ready => StatusTone.Running,
        Talvetro.Services.UpdateStatus.Downloading => StatusTone.Transitioning,
        Talvetro.Services.UpdateStatus.Verifying => StatusTone.Transitioning,
        Talvetro.Services.UpdateStatus.Failed => StatusTone.Error,
        _ => StatusTone.Idle,
    };

    /// <summary>
    /// Removing the handler stops the updater from holding this component and from queuing
    /// re-renders on it after it is gone.
    /// </summary>
    public void Dispose() => Updater.Changed -= OnUpdaterChanged;

    /// <summary>
    /// Supplies the state directory shown in the helper text; the default! initialiser only quiets
    /// nullability until injection assigns the property.
    /// </summary>
    [Inject]
    private Microsoft.Extensions.Options.IOptions<Talvetro.Configuration.TalvetroOptions> Options { get; set; } = default!;

    /// <summary>
    /// The single source of status, events and actions for this row; injection assigns it before
    /// OnInitialized, which depends on it to subscribe.
    /// </summary>
    [Inject]
    private Talvetro.Services.IDesktopUpdater Updater { get; set; } = default!;
}
