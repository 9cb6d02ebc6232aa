/*
 * Renders a desktop-update banner whose content follows the status reported by the injected
 * IDesktopUpdater. BuildRenderTree checks support and the Visible rule, opens one wrapper div,
 * then hands off to one Render method per status. Their buttons call back into the updater to
 * download, cancel, restart or check again. The updater's Changed event drives re-rendering
 * through OnUpdaterChanged, which also clears a user dismissal once the status moves on. The
 * handler is attached in OnInitialized and detached in Dispose, and the component's one mutable
 * field is dismissedAt.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Talvetro.Components;
using Talvetro.Components.Enums;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Layout;

public class UpdateBanner : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a value-less attribute on every element built here, and also written literally
    /// inside each markup string, so scoped CSS selectors match both; changing it means changing
    /// every markup literal in this file too.
    /// </summary>
    private const string Scope = "b-6p8d39m7fp";

    /// <summary>
    /// Holds the status that was showing when the user clicked Dismiss, or null when nothing is
    /// dismissed. A non-null value hides the banner, and OnUpdaterChanged resets it once the
    /// updater reports a different status.
    /// </summary>
    private UpdateStatus? dismissedAt;

    [Inject]
    private IDesktopUpdater Updater { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing at all when the updater is unsupported or Visible is false, so no empty
        // wrapper is left in the layout.
        if (!Updater.IsSupported || !Visible) return;

        // Reads State once, so the class, the chosen branch and the rendered values all come from
        // the same snapshot within this pass.
        var state = Updater.State;
        // Sequence numbers are fixed per call site so the renderer can diff successive renders.
        // Each Render method owns its own non-overlapping range (3–4, 5–36, 37–73, 74–97, 98–125),
        // and reusing or reordering them would confuse the diff.
        builder.OpenElement(0, "div");
        // For example, Failed yields "update-banner is-error", while Checking, Downloading and
        // Verifying get an empty suffix and leave "update-banner ".
        builder.AddAttribute(1, "class", "update-banner " + StateClass(state.Status));
        builder.AddAttribute(2, Scope);
        // Statuses without a case, such as Idle and UpToDate, would leave an empty div, but
        // Visible already keeps them out.
        switch (state.Status)
        {
            case UpdateStatus.Checking:
                RenderChecking(builder);
                break;
            case UpdateStatus.Available:
                RenderAvailable(builder, state);
                break;
            // Downloading and Verifying share one layout; RenderProgress tells them apart for the
            // title and the cancel button.
            case UpdateStatus.Downloading:
            case UpdateStatus.Verifying:
                RenderProgress(builder, state);
                break;
            case UpdateStatus.Ready:
                RenderReady(builder, state);
                break;
            case UpdateStatus.Failed:
                RenderError(builder, state);
                break;
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Static markup only: a spinning icon and a fixed title, with no state value shown, so it
    /// needs no instance access.
    /// </summary>
    private static void RenderChecking(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(3, "<svg class=\"ub-spin\" width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.8\" stroke-linecap=\"round\" b-6p8d39m7fp><path d=\"M21 12a9 9 0 1 1-6.2-8.6\" b-6p8d39m7fp></path></svg> ");
        builder.AddMarkupContent(4, "<span class=\"ub-body\" b-6p8d39m7fp><span class=\"ub-title checking\" b-6p8d39m7fp>Checking for updates…</span></span>");
    }

    /// <summary>
    /// Shows the current and latest versions side by side, e.g. "v1.4.0 → v1.5.0". The "v" prefix
    /// is a separate text node, and AddContent emits the versions as encoded text rather than
    /// markup.
    /// </summary>
    private void RenderAvailable(RenderTreeBuilder builder, UpdateState state)
    {
        builder.OpenComponent<StatusDot>(5);
        builder.AddComponentParameter(6, "Tone", StatusTone.Success);
        builder.CloseComponent();
        builder.AddMarkupContent(7, " ");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "ub-body");
        builder.AddAttribute(10, Scope);
        builder.AddMarkupContent(11, "<span class=\"ub-title\" b-6p8d39m7fp>Update available</span> ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "ub-sub");
        builder.AddAttribute(14, Scope);
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "v-from");
        builder.AddAttribute(17, Scope);
        builder.AddContent(18, "v");
        builder.AddContent(19, state.CurrentVersion);
        builder.CloseElement();
        builder.AddMarkupContent(20, " ");
        builder.AddMarkupContent(21, "<span class=\"arrow\" b-6p8d39m7fp>→</span> ");
        builder.OpenElement(22, "span");
        builder.AddAttribute(23, "class", "v-to");
        builder.AddAttribute(24, Scope);
        builder.AddContent(25, "v");
        builder.AddContent(26, state.LatestVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(27, " ");

        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "class", "ub-btn");
        builder.AddAttribute(30, "type", "button");
        // Starts the download through StartDownload; the component then follows progress only
        // through Changed events, not through the returned task.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartDownload));
        builder.AddAttribute(32, Scope);
        builder.OpenComponent<Glyph>(33);
        builder.AddComponentParameter(34, "Name", "download");
        builder.AddComponentParameter(35, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(36, " Update");
        builder.CloseElement();
    }

    private void RenderProgress(RenderTreeBuilder builder, UpdateState state)
    {
        builder.OpenComponent<StatusDot>(37);
        builder.AddComponentParameter(38, "Tone", StatusTone.Info);
        builder.AddComponentParameter(39, "Pulse", true);
        builder.CloseComponent();
        builder.AddMarkupContent(40, " ");

        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "ub-body");
        builder.AddAttribute(43, Scope);
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", "ub-title");
        builder.AddAttribute(46, Scope);
        // With a LatestVersion of 2.1.0 this reads "Downloading v2.1.0…"; during Verifying the
        // version is omitted.
        builder.AddContent(47, state.Status == UpdateStatus.Verifying ? "Verifying…" : "Downloading v" + state.LatestVersion + "…");
        builder.CloseElement();
        builder.AddMarkupContent(48, " ");
        builder.OpenElement(49, "span");
        builder.AddAttribute(50, "class", "ub-prog");
        builder.AddAttribute(51, Scope);
        builder.OpenElement(52, "span");
        builder.AddAttribute(53, "class", "ub-bar");
        builder.AddAttribute(54, Scope);
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "ub-bar-fill");
        // The fill width tracks ProgressPercent directly, so 42 gives "width:42%"; the same value
        // is printed beside the bar as "42%".
        builder.AddAttribute(57, "style", "width:" + state.ProgressPercent.ToString() + "%");
        builder.AddAttribute(58, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, " ");
        builder.OpenElement(60, "span");
        builder.AddAttribute(61, "class", "ub-pct");
        builder.AddAttribute(62, Scope);
        builder.AddContent(63, state.ProgressPercent);
        builder.AddContent(64, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Only a download in progress offers Cancel; Verifying shows the bar without it.
        if (state.Status == UpdateStatus.Downloading)
        {
            builder.OpenElement(65, "button");
            builder.AddAttribute(66, "class", "ub-x");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "title", "Cancel");
            builder.AddAttribute(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Updater.Cancel()));
            builder.AddAttribute(70, Scope);
            builder.OpenComponent<Glyph>(71);
            builder.AddComponentParameter(72, "Name", "close");
            builder.AddComponentParameter(73, "Size", 14);
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shown once the update is fetched. The "verified" label is fixed text, and the only action is
    /// ApplyAndRestart through the Restart button.
    /// </summary>
    private void RenderReady(RenderTreeBuilder builder, UpdateState state)
    {
        builder.OpenComponent<StatusDot>(74);
        builder.AddComponentParameter(75, "Tone", StatusTone.Success);
        builder.CloseComponent();
        builder.AddMarkupContent(76, " ");

        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "ub-body");
        builder.AddAttribute(79, Scope);
        builder.AddMarkupContent(80, "<span class=\"ub-title\" b-6p8d39m7fp>Update ready</span> ");
        builder.OpenElement(81, "span");
        builder.AddAttribute(82, "class", "ub-sub");
        builder.AddAttribute(83, Scope);
        builder.OpenElement(84, "span");
        builder.AddAttribute(85, "class", "v-to");
        builder.AddAttribute(86, Scope);
        builder.AddContent(87, "v");
        builder.AddContent(88, state.LatestVersion);
        builder.CloseElement();
        builder.AddMarkupContent(89, " · ");
        builder.AddMarkupContent(90, "<span class=\"verified\" b-6p8d39m7fp>verified</span>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(91, " ");

        builder.OpenElement(92, "button");
        builder.AddAttribute(93, "class", "ub-btn");
        builder.AddAttribute(94, "type", "button");
        builder.AddAttribute(95, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Updater.ApplyAndRestart()));
        builder.AddAttribute(96, Scope);
        builder.AddMarkupContent(97, "<svg width=\"13\" height=\"13\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.7\" stroke-linecap=\"round\" stroke-linejoin=\"round\" b-6p8d39m7fp><path d=\"M21 12a9 9 0 1 1-2.6-6.3\" b-6p8d39m7fp></path><path d=\"M21 4v4.5h-4.5\" b-6p8d39m7fp></path></svg> Restart");
        builder.CloseElement();
    }

    /// <summary>
    /// Displays state.Error as encoded text under the title and offers two ways out: Retry, which
    /// triggers a new check, and the close button, the only place in this component where Dismiss
    /// is wired.
    /// </summary>
    private void RenderError(RenderTreeBuilder builder, UpdateState state)
    {
        builder.OpenComponent<StatusDot>(98);
        builder.AddComponentParameter(99, "Tone", StatusTone.Danger);
        builder.CloseComponent();
        builder.AddMarkupContent(100, " ");

        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "ub-body");
        builder.AddAttribute(103, Scope);
        builder.AddMarkupContent(104, "<span class=\"ub-title\" b-6p8d39m7fp>Update failed</span> ");
        builder.OpenElement(105, "span");
        builder.AddAttribute(106, "class", "ub-sub");
        builder.AddAttribute(107, Scope);
        builder.AddContent(108, state.Error);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, " ");

        builder.OpenElement(110, "button");
        builder.AddAttribute(111, "class", "ub-btn ghost");
        builder.AddAttribute(112, "type", "button");
        builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Retry));
        builder.AddAttribute(114, Scope);
        builder.AddContent(115, "Retry");
        builder.CloseElement();
        builder.AddMarkupContent(116, " ");

        builder.OpenElement(117, "button");
        builder.AddAttribute(118, "class", "ub-x");
        builder.AddAttribute(119, "type", "button");
        builder.AddAttribute(120, "title", "Dismiss");
        // Dismissing records Failed in dismissedAt, which hides the banner until the status
        // changes.
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
        builder.AddAttribute(122, Scope);
        builder.OpenComponent<Glyph>(123);
        builder.AddComponentParameter(124, "Name", "close");
        builder.AddComponentParameter(125, "Size", 14);
        builder.CloseComponent();
        builder.CloseElement();
    }

    // Hidden for the "nothing interesting happening" states. Once the user dismisses a particular
    // status (e.g. the error one), we re-show only if the status itself changes — the next update
    // check landing on Available, for example.
    private bool Visible
    {
        get
        {
            // For example, after a Failed banner is dismissed, dismissedAt is Failed and this
            // returns false; once OnUpdaterChanged sees Checking, it nulls dismissedAt and this
            // returns true.
            var status = Updater.State.Status;
            // Idle and UpToDate never show even when nothing was dismissed. Any other status
            // shows unless a dismissal is active.
            if (status is UpdateStatus.Idle or UpdateStatus.UpToDate) return false;
            return dismissedAt is null;
        }
    }

    protected override void OnInitialized()
    {
        // Subscribed here and removed in Dispose; without the unsubscribe, the updater would keep
        // calling into a component that has been removed.
        Updater.Changed += OnUpdaterChanged;
    }

    private void OnUpdaterChanged()
    {
        // Changed may be raised off the renderer's thread, so the work is marshalled through
        // InvokeAsync. The returned task is discarded, which makes the handler fire-and-forget.
        _ = InvokeAsync(() =>
        {
            // Clears the dismissal only when the status moves away from the one dismissed, so
            // repeated Changed events for the same status, such as Failed firing again, keep the
            // banner hidden. The reset happens inside the dispatcher callback so it runs before
            // the re-render it feeds.
            if (dismissedAt is { } previous && Updater.State.Status != previous)
            {
                dismissedAt = null;
            }
            // Re-renders on every Changed event, so whatever the updater now reports, such as a
            // new ProgressPercent, is drawn.
            StateHasChanged();
        });
    }

    /// <summary>
    /// Captures whatever status is current at the click, so it is a later status change that lifts
    /// the dismissal.
    /// </summary>
    private void Dismiss() => dismissedAt = Updater.State.Status;

    /// <summary>
    /// The task is discarded; the banner learns the outcome only through Changed.
    /// </summary>
    private void StartDownload() => _ = Updater.DownloadAsync();

    /// <summary>
    /// Retry starts a fresh check instead of retrying the failed download. The Failed dismissal then
    /// clears as soon as the status leaves Failed, for example when it moves to Checking.
    /// </summary>
    private void Retry() => _ = Updater.CheckAsync();

    // Drives the CSS color block.
    private static string StateClass(UpdateStatus status) => status switch
    {
        UpdateStatus.Available => "is-available",
        UpdateStatus.Ready => "is-ready",
        UpdateStatus.Failed => "is-error",
        _ => string.Empty,
    };

    public void Dispose()
    {
        // Must mirror the += in OnInitialized with the same method group so that the handler is
        // actually removed.
        Updater.Changed -= OnUpdaterChanged;
    }
}
