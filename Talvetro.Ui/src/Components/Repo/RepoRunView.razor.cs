/*
 * Renders a read-only detail panel for one forge run: a header with outcome icon and close button,
 * a body listing the run's jobs, a side panel of run facts, and a footer that points to the forge
 * for any changes. When the Run parameter's Id changes, OnParametersSetAsync clears the job state
 * and fetches jobs through the dispatcher. While the run is in flight, a background loop refetches
 * every six seconds and re-renders. A run-id guard in LoadJobsAsync drops any reply that arrives
 * after a different run has been shown. Escape or the close button raises OnClose, and the forge
 * link opens through the shell integration when it is supported, otherwise through a JavaScript
 * module.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Talvetro.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Repo;
using Talvetro.Operations.Shell;
using Talvetro.Services;

namespace Talvetro.Ui.Components.Repo;

/// <summary>
/// A forge <b>run</b>, opened from its header — the list in the main column
/// stays exactly as the user left it and this panel rides in beside it, which
/// is the whole point of an overlay on a monitor this wide.
/// </summary>
public class RepoRunView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// JS is used only by OpenOnForge, when the shell integration reports no support, to import the
    /// layout module.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IShellIntegration Shell { get; set; } = null!;
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>
    /// Every derived label below reads this object; a new instance with a different Id makes
    /// OnParametersSetAsync reload the jobs.
    /// </summary>
    [Parameter] [EditorRequired] public RepoRun Run { get; set; } = null!;

    /// <summary><c>gitea</c> or <c>gitlab</c> — which API the jobs are read from.</summary>
    [Parameter] public string Provider { get; set; } = "gitea";
    /// <summary>
    /// Owner and Name appear in the header path and are sent with the jobs query, so they must
    /// match the repository the run belongs to.
    /// </summary>
    [Parameter] public string Owner { get; set; } = "";
    [Parameter] public string Name { get; set; } = "";
    /// <summary>
    /// Shown in the forge button and footer; when null both read "the forge" instead.
    /// </summary>
    [Parameter] public string? Host { get; set; }
    /// <summary>
    /// Raised by the close button and by Escape; the parent is expected to remove the panel in
    /// response.
    /// </summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Filled by the element reference capture during render; valid only after the first render,
    /// which is why focusing happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference _root;
    /// <summary>
    /// JavaScript module imported lazily on the first forge click without shell support, then
    /// reused; disposed in DisposeAsync if it was ever loaded.
    /// </summary>
    private IJSObjectReference? _mod;

    /// <summary>
    /// Jobs from the latest completed query for the current run; replaced whole on each load, never
    /// appended to.
    /// </summary>
    private IReadOnlyList<RepoJob> _jobs = [];
    /// <summary>
    /// False only between a run change and its first reply; polling leaves it true, so refreshes
    /// update the list in place rather than flashing skeleton rows.
    /// </summary>
    private bool _jobsLoaded;
    /// <summary>
    /// Error text from the latest reply; when set it wins over the job list in the render.
    /// </summary>
    private string? _jobsError;
    /// <summary>
    /// Cancels the active poll loop; null when no loop runs. StopJobPoll swaps it to null before
    /// cancelling so a second stop is a no-op.
    /// </summary>
    private CancellationTokenSource? _jobsCts;
    /// <summary>
    /// Id of the run whose jobs are shown or loading. Compared on each parameter set to skip
    /// refetching the same run, and inside LoadJobsAsync to discard replies for a run no longer
    /// shown.
    /// </summary>
    private long _loadedRunId;
    /// <summary>
    /// Set in DisposeAsync so StartJobPollIfInFlight cannot begin a new loop after the component is
    /// gone.
    /// </summary>
    private bool _disposed;

    /// <summary>Scope attribute that ties the markup to the component's isolated stylesheet.</summary>
    private const string Scope = "b-fbl9hf65bd";

    // ── Markup ────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers passed to each builder call are fixed per code position, not
        // counters; the renderer diffs by them, so items inside loops reuse the same number on
        // each pass and any new element needs its own number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "viewer run-viewer");
        // A tabindex makes the div focusable, which both FocusAsync and the keydown handler depend
        // on; key presses from inside the panel bubble up to it.
        builder.AddAttribute(2, "tabindex", "0");
        builder.AddAttribute(3, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        // Every element gets the Scope attribute so the isolated stylesheet's selectors match it;
        // the literal markup strings below embed the same attribute text, so changing Scope means
        // changing them too.
        builder.AddAttribute(4, Scope);
        builder.AddElementReferenceCapture(5, value => _root = value);

        // Header: outcome icon, path and close button.
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "vw-head");
        builder.AddAttribute(8, Scope);
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "vw-id");
        builder.AddAttribute(11, Scope);
        builder.OpenElement(12, "span");
        // OutcomeClass is shared with the body and side badges, so all three colour together from
        // Run.Outcome.
        builder.AddAttribute(13, "class", "vw-oi " + OutcomeClass);
        builder.AddAttribute(14, Scope);
        builder.OpenComponent<Glyph>(15);
        builder.AddComponentParameter(16, "Name", RunGlyph);
        builder.AddComponentParameter(17, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "\n            ");
        builder.OpenElement(19, "span");
        builder.AddAttribute(20, "class", "vw-path");
        // The tooltip repeats the full path in one string, for example "acme/site main · by push
        // #42" when the run has no name.
        builder.AddAttribute(21, "title", $"{Owner}/{Name} {RunTitle} #{Run.Number}");
        builder.AddAttribute(22, Scope);
        builder.AddContent(23, Owner);
        builder.AddContent(24, "/");
        builder.AddContent(25, Name);
        builder.AddContent(26, " ");
        builder.OpenElement(27, "b");
        builder.AddAttribute(28, Scope);
        builder.AddContent(29, RunTitle);
        builder.AddContent(30, " #");
        builder.AddContent(31, Run.Number);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n        ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "vw-tools");
        builder.AddAttribute(35, Scope);
        // Static markup carries its scope attribute inline because AddMarkupContent emits raw HTML
        // that receives no attributes from the builder.
        builder.AddMarkupContent(36, "<span class=\"vw-esc\" b-fbl9hf65bd>Esc</span>\n            ");
        builder.OpenElement(37, "button");
        builder.AddAttribute(38, "class", "vw-x");
        builder.AddAttribute(39, "type", "button");
        builder.AddAttribute(40, "title", "Close (Esc)");
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(42, Scope);
        builder.OpenComponent<Glyph>(43);
        builder.AddComponentParameter(44, "Name", "close");
        builder.AddComponentParameter(45, "Size", 15);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n\n    ");

        // Body: title, meta line, jobs and side panel.
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "iv-body");
        builder.AddAttribute(49, Scope);
        builder.OpenElement(50, "h3");
        builder.AddAttribute(51, "class", "iv-title");
        builder.AddAttribute(52, Scope);
        builder.AddContent(53, RunTitle);
        builder.AddContent(54, " ");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "n");
        builder.AddAttribute(57, Scope);
        builder.AddContent(58, "#");
        builder.AddContent(59, Run.Number);
        builder.CloseElement();
        builder.AddMarkupContent(60, "\n            ");
        builder.OpenElement(61, "span");
        builder.AddAttribute(62, "class", "ra-badge lg " + OutcomeClass);
        builder.AddAttribute(63, Scope);
        builder.OpenComponent<Glyph>(64);
        builder.AddComponentParameter(65, "Name", BadgeGlyph);
        builder.AddComponentParameter(66, "Size", 11);
        builder.CloseComponent();
        builder.AddContent(67, OutcomeWord);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n        ");

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "iv-meta");
        builder.AddAttribute(71, Scope);
        builder.OpenElement(72, "span");
        builder.AddAttribute(73, "class", "br wide");
        builder.AddAttribute(74, Scope);
        builder.OpenComponent<Glyph>(75);
        builder.AddComponentParameter(76, "Name", "branch");
        builder.AddComponentParameter(77, "Size", 10);
        builder.CloseComponent();
        builder.OpenElement(78, "span");
        builder.AddAttribute(79, Scope);
        builder.AddContent(80, Run.Ref);
        builder.CloseElement();
        builder.CloseElement();
        // The actor is shown only when non-empty; otherwise the trigger phrase stands alone, e.g.
        // "triggered by push".
        if (Run.Actor is { Length: > 0 } actor)
        {
            builder.OpenElement(81, "span");
            builder.AddAttribute(82, Scope);
            builder.AddContent(83, "triggered ");
            builder.OpenElement(84, "b");
            builder.AddAttribute(85, Scope);
            builder.AddContent(86, TriggerWord);
            builder.CloseElement();
            builder.AddContent(87, " by ");
            builder.OpenElement(88, "b");
            builder.AddAttribute(89, Scope);
            builder.AddContent(90, actor);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, Scope);
            builder.AddContent(93, "triggered ");
            builder.OpenElement(94, "b");
            builder.AddAttribute(95, Scope);
            builder.AddContent(96, TriggerWord);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(97, "<span class=\"sep\" b-fbl9hf65bd>·</span>\n            ");
        builder.OpenElement(98, "span");
        builder.AddAttribute(99, Scope);
        builder.AddMarkupContent(100, "\n                commit ");
        builder.OpenElement(101, "b");
        builder.AddAttribute(102, Scope);
        builder.AddContent(103, ShortSha);
        builder.CloseElement();
        // The commit subject comes from Run.Title and is appended after the short sha only when
        // non-empty.
        if (Run.Title is { Length: > 0 } subject)
        {
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "subj");
            builder.AddAttribute(106, Scope);
            builder.AddMarkupContent(107, "— ");
            builder.AddContent(108, subject);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n            ");
        builder.AddMarkupContent(110, "<span class=\"sep\" b-fbl9hf65bd>·</span>\n            ");
        builder.OpenElement(111, "span");
        builder.AddAttribute(112, Scope);
        builder.AddContent(113, WhenLine);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n\n        ");

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "iv-grid");
        builder.AddAttribute(117, Scope);
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, Scope);
        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "jb-h");
        builder.AddAttribute(122, Scope);
        builder.AddMarkupContent(123, "<span class=\"t\" b-fbl9hf65bd>Jobs</span>\n                    ");
        builder.OpenElement(124, "span");
        builder.AddAttribute(125, "class", "d");
        builder.AddAttribute(126, Scope);
        builder.AddContent(127, JobCount);
        builder.CloseElement();
        builder.CloseElement();

        // Order of the four states: an error first, even though _jobsLoaded is then true; then
        // skeletons while nothing has arrived; then the empty message; then the list.
        if (_jobsError is not null)
        {
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "jb-err");
            builder.AddAttribute(130, Scope);
            builder.OpenComponent<Glyph>(131);
            builder.AddComponentParameter(132, "Name", "warn");
            builder.AddComponentParameter(133, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(134, " Couldn't load jobs — ");
            builder.AddContent(135, _jobsError);
            builder.CloseElement();
        }
        else if (!_jobsLoaded)
        {
            // Placeholder shown only before the first reply for the current run.
            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "jobs");
            builder.AddAttribute(138, Scope);
            // Two fixed skeleton rows, whatever the real job count turns out to be.
            for (var row = 0; row < 2; row++)
            {
                builder.AddMarkupContent(139, "<div class=\"job sk\" b-fbl9hf65bd><span class=\"sk-b\" style=\"width:52%\" b-fbl9hf65bd></span></div>");
            }
            builder.CloseElement();
        }
        else if (_jobs.Count == 0)
        {
            // Reached only when a reply arrived without error and with zero jobs.
            builder.AddMarkupContent(140, "<div class=\"jb-none\" b-fbl9hf65bd>This run recorded no jobs.</div>");
        }
        else
        {
            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "jobs");
            builder.AddAttribute(143, Scope);
            // Jobs render in the order the query returned them; nothing here sorts them.
            foreach (var job in _jobs)
            {
                builder.OpenElement(144, "div");
                // A running job gets both its outcome class and "running"; otherwise a trailing
                // space is left, which the class list ignores.
                builder.AddAttribute(145, "class", "job " + JobClass(job) + " " + (JobRunning(job) ? "running" : ""));
                builder.AddAttribute(146, Scope);
                builder.OpenElement(147, "span");
                builder.AddAttribute(148, "class", "job-ico");
                builder.AddAttribute(149, Scope);
                builder.OpenComponent<Glyph>(150);
                builder.AddComponentParameter(151, "Name", JobGlyph(job));
                builder.AddComponentParameter(152, "Size", 16);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(153, "\n                                ");
                builder.OpenElement(154, "span");
                builder.AddAttribute(155, "class", "job-main");
                builder.AddAttribute(156, Scope);
                builder.OpenElement(157, "span");
                builder.AddAttribute(158, "class", "job-name");
                builder.AddAttribute(159, Scope);
                builder.AddContent(160, job.Name);
                builder.CloseElement();
                builder.AddMarkupContent(161, "\n                                    ");
                builder.OpenElement(162, "span");
                builder.AddAttribute(163, "class", "job-sub");
                builder.AddAttribute(164, Scope);
                builder.OpenElement(165, "span");
                builder.AddAttribute(166, "class", "ra-badge " + JobClass(job));
                builder.AddAttribute(167, Scope);
                builder.OpenComponent<Glyph>(168);
                builder.AddComponentParameter(169, "Name", JobBadgeGlyph(job));
                builder.AddComponentParameter(170, "Size", 10);
                builder.CloseComponent();
                builder.AddContent(171, JobWord(job));
                builder.CloseElement();
                // Stage and runner chips appear only when the job reports a non-empty value.
                if (job.Stage is { Length: > 0 } stage)
                {
                    builder.OpenElement(172, "span");
                    builder.AddAttribute(173, "class", "stagev");
                    builder.AddAttribute(174, Scope);
                    builder.AddContent(175, "stage ");
                    builder.OpenElement(176, "b");
                    builder.AddAttribute(177, Scope);
                    builder.AddContent(178, stage);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                if (job.RunnerName is { Length: > 0 } runner)
                {
                    builder.OpenElement(179, "span");
                    builder.AddAttribute(180, "class", "runner");
                    builder.AddAttribute(181, Scope);
                    builder.OpenComponent<Glyph>(182);
                    builder.AddComponentParameter(183, "Name", "runner");
                    builder.AddComponentParameter(184, "Size", 9);
                    builder.CloseComponent();
                    builder.AddContent(185, runner);
                    builder.CloseElement();
                }
                builder.OpenElement(186, "span");
                builder.AddAttribute(187, Scope);
                builder.AddContent(188, JobWhen(job));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(189, "\n                                ");
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "job-dur");
                builder.AddAttribute(192, Scope);
                builder.AddContent(193, JobDuration(job));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(194, "p");
        builder.AddAttribute(195, "class", "nosteps");
        builder.AddAttribute(196, Scope);
        // Only the exact string "gitlab" selects the GitLab wording; any other provider value gets
        // the Gitea wording.
        if (Provider == "gitlab")
        {
            builder.AddMarkupContent(197, "\n                            Jobs are the finest grain available — GitLab's steps live inside the job\n                            log rather than the API, so there is no step list to expand.\n                        ");
        }
        else
        {
            builder.AddMarkupContent(198, "\n                            Jobs are the finest grain available — this Gitea returns ");
            builder.AddMarkupContent(199, "<code b-fbl9hf65bd>steps: null</code>,\n                            so there is no step list to expand.\n                        ");
        }
        builder.AddMarkupContent(200, "<em b-fbl9hf65bd>Which</em> job failed is answered here;\n                    ");
        builder.AddMarkupContent(201, "<em b-fbl9hf65bd>why</em> is one click away on the forge.\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(202, "\n\n            ");

        // Side panel.
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "iv-side");
        builder.AddAttribute(205, Scope);
        builder.OpenElement(206, "div");
        builder.AddAttribute(207, Scope);
        builder.AddMarkupContent(208, "<div class=\"sd-h\" b-fbl9hf65bd>Outcome</div>\n                    ");
        builder.OpenElement(209, "span");
        builder.AddAttribute(210, "class", "ra-badge lg " + OutcomeClass);
        builder.AddAttribute(211, Scope);
        builder.OpenComponent<Glyph>(212);
        builder.AddComponentParameter(213, "Name", BadgeGlyph);
        builder.AddComponentParameter(214, "Size", 11);
        builder.CloseComponent();
        builder.AddContent(215, OutcomeWord);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(216, "\n                ");
        builder.OpenElement(217, "div");
        builder.AddAttribute(218, Scope);
        builder.AddMarkupContent(219, "<div class=\"sd-h\" b-fbl9hf65bd>Run</div>\n                    ");
        builder.OpenElement(220, "div");
        builder.AddAttribute(221, "class", "sd-row");
        builder.AddAttribute(222, Scope);
        builder.OpenElement(223, "code");
        builder.AddAttribute(224, Scope);
        builder.AddContent(225, "#");
        builder.AddContent(226, Run.Number);
        builder.CloseElement();
        builder.OpenElement(227, "span");
        builder.AddAttribute(228, "class", "sd-id");
        builder.AddAttribute(229, Scope);
        builder.AddContent(230, IdNote);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(231, "\n                ");
        builder.OpenElement(232, "div");
        builder.AddAttribute(233, Scope);
        builder.AddMarkupContent(234, "<div class=\"sd-h\" b-fbl9hf65bd>Commit</div>\n                    ");
        builder.OpenElement(235, "div");
        builder.AddAttribute(236, "class", "sd-row");
        builder.AddAttribute(237, Scope);
        builder.OpenElement(238, "code");
        builder.AddAttribute(239, Scope);
        builder.AddContent(240, ShortSha);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(241, "\n                ");
        builder.OpenElement(242, "div");
        builder.AddAttribute(243, Scope);
        builder.AddMarkupContent(244, "<div class=\"sd-h\" b-fbl9hf65bd>Trigger</div>\n                    ");
        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "sd-row");
        builder.AddAttribute(247, Scope);
        builder.OpenComponent<Glyph>(248);
        builder.AddComponentParameter(249, "Name", TriggerGlyph);
        builder.AddComponentParameter(250, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(251, " ");
        builder.OpenElement(252, "span");
        builder.AddAttribute(253, Scope);
        builder.AddContent(254, Run.Source);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(255, "\n                ");
        builder.OpenElement(256, "div");
        builder.AddAttribute(257, Scope);
        builder.AddMarkupContent(258, "<div class=\"sd-h\" b-fbl9hf65bd>Duration</div>\n                    ");
        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "sd-row");
        builder.AddAttribute(261, Scope);
        builder.AddContent(262, DurationWord);
        builder.CloseElement();
        builder.CloseElement();
        // The forge section, with its button and note, is omitted when the run has no usable URL,
        // so OpenOnForge is only reachable with one.
        if (!string.IsNullOrWhiteSpace(Run.HtmlUrl))
        {
            builder.OpenElement(263, "div");
            builder.AddAttribute(264, "class", "sd-forge");
            builder.AddAttribute(265, Scope);
            builder.OpenElement(266, "button");
            builder.AddAttribute(267, "class", "forge");
            builder.AddAttribute(268, "type", "button");
            builder.AddAttribute(269, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenOnForge));
            builder.AddAttribute(270, Scope);
            builder.OpenComponent<Glyph>(271);
            builder.AddComponentParameter(272, "Name", "external");
            builder.AddComponentParameter(273, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(274, " Open run on ");
            // Null Host falls back to a generic label; an empty string would be shown as is.
            builder.AddContent(275, Host ?? "the forge");
            builder.CloseElement();
            builder.AddMarkupContent(276, "\n                        ");
            builder.AddMarkupContent(277, "<span class=\"deep\" b-fbl9hf65bd>\n                            Logs, artifacts and re-run live on the forge — deliberately not mirrored here.\n                        </span>");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(278, "\n\n    ");

        // Read-only footer.
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "iv-ro");
        builder.AddAttribute(281, Scope);
        builder.OpenComponent<Glyph>(282);
        builder.AddComponentParameter(283, "Name", "eye");
        builder.AddComponentParameter(284, "Size", 12);
        builder.CloseComponent();
        builder.AddMarkupContent(285, "\n        ");
        builder.AddMarkupContent(286, "<text b-fbl9hf65bd>This run can't be changed here —</text>");
        // The footer names the actions each provider offers; the same "gitlab" test as the note
        // above decides which list appears.
        if (Provider == "gitlab")
        {
            builder.AddContent(287, "retry, cancel, play and artifacts on");
        }
        else
        {
            builder.AddContent(288, "re-run, cancel and artifacts on");
        }
        builder.OpenElement(289, "b");
        builder.AddAttribute(290, Scope);
        builder.AddContent(291, Host ?? "the forge");
        builder.CloseElement();
        builder.AddMarkupContent(292, "<text b-fbl9hf65bd>. New runs start from</text> ");
        builder.AddMarkupContent(293, "<b b-fbl9hf65bd>Run workflow</b>");
        builder.AddMarkupContent(294, "<text b-fbl9hf65bd>.</text>");
        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Data ──────────────────────────────────────────────────────────────

    // Re-reads whenever the *run* changes. Because this is an overlay over a
    // list that is still on screen, re-clicking another run while a fetch is in
    // flight would otherwise leave the old run's jobs under the new header.
    protected override async Task OnParametersSetAsync()
    {
        // Parent re-renders often pass the same run again; returning early keeps the shown jobs
        // and any running poll untouched.
        if (_loadedRunId == Run.Id) return;
        _loadedRunId = Run.Id;

        // Resetting before the await makes the next render show skeletons rather than the previous
        // run's jobs or error under the new header.
        _jobsLoaded = false;
        _jobs = [];
        _jobsError = null;

        // Awaited here, so the first render after a run change shows skeletons and the next shows
        // the reply.
        await LoadJobsAsync();
        // Begun only after the first load, and it stops any loop left from the previous run before
        // deciding whether a new one is needed.
        StartJobPollIfInFlight();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // So Escape reaches the overlay rather than staying on the row
            // that was clicked. Best-effort — under `--prerender` the element
            // does not exist until SignalR connects, and the user can always
            // click the close button.
            try { await _root.FocusAsync(); } catch { }
        }
    }

    private async Task LoadJobsAsync(CancellationToken ct = default)
    {
        // Captured before the await so the reply can be matched with the run it was asked for.
        var runId = Run.Id;
        var result = await Dispatcher.SendAsync(
            new ListRepoRunJobsQuery(Provider, Owner, Name, runId), ct);
        // A reply for a run that is no longer shown is dropped, e.g. run 12 was clicked, then run
        // 15, and 12's jobs arrive late: _loadedRunId is 15, so nothing changes.
        if (runId != _loadedRunId) return;
        // Each reply overwrites both the jobs and the error, so a later reply decides what is
        // shown.
        _jobs = result.Jobs;
        _jobsError = result.Error;
        _jobsLoaded = true;
    }

    /// <summary>
    /// Refreshes the jobs only while the run is still going — a finished run's
    /// jobs do not change, so polling them then would be noise.
    /// </summary>
    private void StartJobPollIfInFlight()
    {
        // Stopping first ensures at most one poll loop per component, even when the run changes
        // repeatedly.
        StopJobPoll();
        // Not started after disposal, or for a run that has already finished, whose jobs need only
        // the single load.
        if (_disposed || !InFlight) return;

        var cts = new CancellationTokenSource();
        _jobsCts = cts;
        // Fire-and-forget: PollJobsAsync catches its own cancellation, and its lifetime is
        // governed solely by the token.
        _ = PollJobsAsync(cts.Token);
    }

    private void StopJobPoll()
    {
        // Swapping the field to null before cancelling means a concurrent or repeated call finds
        // nothing to stop.
        var cts = _jobsCts;
        _jobsCts = null;
        if (cts is null) return;
        // Cancel comes before Dispose so the loop observes cancellation; an already disposed
        // source is ignored.
        try { cts.Cancel(); cts.Dispose(); } catch (ObjectDisposedException) { }
    }

    private async Task PollJobsAsync(CancellationToken ct)
    {
        // The first tick comes six seconds after the loop starts, so the initial load in
        // OnParametersSetAsync is not repeated at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(6));
        try
        {
            // Cancellation makes the wait throw OperationCanceledException, which the catch below
            // turns into a quiet exit.
            while (await timer.WaitForNextTickAsync(ct))
            {
                await LoadJobsAsync(ct);
                // The loop runs off the renderer's context, so the re-render must be marshalled
                // through InvokeAsync.
                await InvokeAsync(StateHasChanged);
                // InFlight reads the Run parameter, not the fetched jobs, so the loop ends once
                // the parent passes a run that is no longer in flight.
                if (!InFlight) break;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the loop before marking disposed, so any later StartJobPollIfInFlight call returns
        // without creating a new one.
        StopJobPoll();
        _disposed = true;

        if (_mod is not null)
        {
            // Any failure while releasing the module is swallowed so disposal always completes.
            try { await _mod.DisposeAsync(); } catch { }
        }
    }

    // ── Run shape ───────────────────────────────────────────────────────────

    private bool InFlight => Run.IsInFlight;
    private bool Running => Run.IsRunning;

    /// <summary>
    /// Unmatched outcomes fall to "quiet"; the same mapping is used for jobs in JobClass.
    /// </summary>
    private string OutcomeClass => Run.Outcome switch
    {
        RepoRunOutcome.InFlight => "flight",
        RepoRunOutcome.Passed => "ok",
        RepoRunOutcome.Failed => "fail",
        _ => "quiet",
    };

    /// <summary>
    /// Header icon: in flight splits into running and queued, and outcomes outside the three named
    /// ones use a parked icon when StatusWord names one, else a dash circle.
    /// </summary>
    private string RunGlyph => Run.Outcome switch
    {
        RepoRunOutcome.InFlight => Running ? "spin-arc" : "dashed-circle",
        RepoRunOutcome.Passed => "check-circle",
        RepoRunOutcome.Failed => "x-circle",
        _ => ParkedGlyph ?? "dash-circle",
    };

    /// <summary>
    /// Set for a run the forge has not released: those are neither in flight
    /// nor over, and collapsing them into a generic "waiting" glyph hides the
    /// one distinction worth drawing — a human is holding this one.
    /// </summary>
    private string? ParkedGlyph => Run.StatusWord switch
    {
        "Manual" => "person",
        "Scheduled" => "clock",
        "Waiting" => "hourglass",
        _ => null,
    };

    /// <summary>
    /// Same choice as RunGlyph but with the smaller check and close shapes used inside badges.
    /// </summary>
    private string BadgeGlyph => Run.Outcome switch
    {
        RepoRunOutcome.InFlight => Running ? "spin-arc" : "dashed-circle",
        RepoRunOutcome.Passed => "check",
        RepoRunOutcome.Failed => "close",
        _ => ParkedGlyph ?? "dash-circle",
    };

    /// <summary>
    /// Shown verbatim in both badges, and lowercased in WhenLine.
    /// </summary>
    private string OutcomeWord => Run.StatusWord;

    /// <summary>
    /// Any source not listed passes through unchanged as the phrase, so a new trigger type still
    /// shows something readable.
    /// </summary>
    private string TriggerWord => Run.Source switch
    {
        "push" => "by push",
        "workflow_dispatch" => "manually",
        "schedule" => "on a schedule",
        "merge_request_event" => "by a merge request",
        "web" => "from the web UI",
        "api" => "through the API",
        "trigger" => "by a trigger",
        _ => Run.Source,
    };

    /// <summary>
    /// Only push, schedule and merge request events get a dedicated icon; every other source shows
    /// an arrow.
    /// </summary>
    private string TriggerGlyph => Run.Source switch
    {
        "push" => "push",
        "schedule" => "clock",
        "merge_request_event" => "merge",
        _ => "arrow-right",
    };

    /// <summary>
    /// Keeps the first seven characters, e.g. "3f9a1c2b7e" becomes "3f9a1c2"; a sha of seven or
    /// fewer, including empty, is shown whole.
    /// </summary>
    private string ShortSha => Run.Sha.Length > 7 ? Run.Sha[..7] : Run.Sha;

    /// <summary>The run's own name, or — when it never had one — the branch and
    /// trigger that stand in for it on the forge itself.</summary>
    private string RunTitle =>
        string.IsNullOrEmpty(Run.Name) ? $"{Run.Ref} · {TriggerWord}" : Run.Name;

    /// <summary>
    /// Gitea numbers a run per-repository and will only take that number in its
    /// URL, while GitLab has no such number. The id is the address that works
    /// for both, so it stays visible rather than being the thing we hide.
    /// </summary>
    private string IdNote => Run.Id == Run.Number ? "addressed by id" : $"id {Run.Id}";

    /// <summary>
    /// Builds the meta-line phrase about when the run started and how it went.
    /// </summary>
    private string WhenLine
    {
        get
        {
            // No start time is treated as queued regardless of outcome.
            if (Run.StartedAt is not { } started) return "queued — waiting for a runner";
            var at = started.ToLocalTime().ToString("HH:mm");

            // Running shows live elapsed time, e.g. started at 14:03 and now 14:05:10 gives
            // "started 14:03, running 2m 10s"; it is recomputed only on re-render, such as a poll
            // tick.
            if (Running) return $"started {at}, running {Elapsed(started, DateTimeOffset.Now)}";
            // In flight but not running means it has a start time yet is waiting again for a
            // runner.
            if (InFlight) return "queued — waiting for a runner";

            // Parked forge-side never ran at all — there is no duration to
            // report, and "Success after 0s" would be both untrue and jarring.
            if (ParkedLine is { Length: > 0 } parked) return parked;

            // For example StatusWord "Failed" with 95 seconds between start and completion gives
            // "started 14:03, failed after 1m 35s".
            var word = Run.StatusWord.ToLowerInvariant();
            return Run.CompletedAt is { } done
                ? $"started {at}, {word} after {Elapsed(started, done)}"
                : $"started {at}, {word}";
        }
    }

    /// <summary>
    /// Uses the same three StatusWord values as ParkedGlyph, so icon and sentence agree.
    /// </summary>
    private string? ParkedLine => Run.StatusWord switch
    {
        "Manual" => "parked — awaiting a person to release it on the forge",
        "Scheduled" => "parked — awaiting a clock",
        "Waiting" => "parked — awaiting capacity",
        _ => null,
    };

    /// <summary>
    /// Running measures to now, anything not in flight measures start to completion, and a queued
    /// run shows a dash; a missing timestamp also yields a dash through Elapsed.
    /// </summary>
    private string DurationWord =>
        !InFlight || Running
            ? (Running ? Elapsed(Run.StartedAt, DateTimeOffset.Now) : Elapsed(Run.StartedAt, Run.CompletedAt))
            : "—";

    // ── Jobs ──────────────────────────────────────────────────────────────

    private string JobCount
    {
        get
        {
            // Empty before the first reply and for zero jobs, so the header shows no count while
            // skeletons or the empty message are up.
            if (!_jobsLoaded || _jobs.Count == 0) return "";
            // Failures are counted first because a failed job also counts as done.
            var failed = _jobs.Count(j => j.Outcome == RepoRunOutcome.Failed);
            var done = _jobs.Count(j => j.Outcome != RepoRunOutcome.InFlight);
            // Failures win, then completion, else progress: 5 jobs with 1 failed gives "5 · 1
            // failed"; 5 jobs, none failed, 3 not in flight gives "5 · 3 of 5 done"; all 5 not in
            // flight gives "5 · all done".
            return failed > 0 ? $"{_jobs.Count} · {failed} failed"
                 : done >= _jobs.Count ? $"{_jobs.Count} · all done"
                 : $"{_jobs.Count} · {done} of {_jobs.Count} done";
        }
    }

    /// <summary>
    /// A job can be in flight without running, which is the queued state the glyph and duration
    /// helpers separate.
    /// </summary>
    private static bool JobInFlight(RepoJob j) => j.Outcome == RepoRunOutcome.InFlight;
    private static bool JobRunning(RepoJob j) => j.IsRunning;

    /// <summary>
    /// Same mapping as OutcomeClass, applied per job for the row and its badge.
    /// </summary>
    private static string JobClass(RepoJob j) => j.Outcome switch
    {
        RepoRunOutcome.InFlight => "flight",
        RepoRunOutcome.Passed => "ok",
        RepoRunOutcome.Failed => "fail",
        _ => "quiet",
    };

    /// <summary>
    /// Unlike the run icons, jobs have no parked variant; any other outcome shows a dash circle.
    /// </summary>
    private static string JobGlyph(RepoJob j) => j.Outcome switch
    {
        RepoRunOutcome.InFlight => JobRunning(j) ? "spin-arc" : "dashed-circle",
        RepoRunOutcome.Passed => "check-circle",
        RepoRunOutcome.Failed => "x-circle",
        _ => "dash-circle",
    };

    private static string JobBadgeGlyph(RepoJob j) => j.Outcome switch
    {
        RepoRunOutcome.InFlight => JobRunning(j) ? "spin-arc" : "dashed-circle",
        RepoRunOutcome.Passed => "check",
        RepoRunOutcome.Failed => "close",
        _ => "dash-circle",
    };

    private static string JobWord(RepoJob j) => j.StatusWord;

    /// <summary>
    /// Timing text for a single job row.
    /// </summary>
    private static string JobWhen(RepoJob j)
    {
        // No start time reads as waiting while in flight, and as never started otherwise.
        if (j.StartedAt is not { } started)
            return JobInFlight(j) ? "waiting for a runner" : "never started";

        var at = started.ToLocalTime().ToString("HH:mm");
        // Completed jobs show a local time range, e.g. "14:03 → 14:07"; started but unfinished
        // ones show only their start.
        return j.CompletedAt is { } done
            ? $"{at} → {done.ToLocalTime():HH:mm}"
            : $"started {at}";
    }

    /// <summary>
    /// Same rule as DurationWord, applied to one job.
    /// </summary>
    private static string JobDuration(RepoJob j)
        => !JobInFlight(j) || JobRunning(j)
            ? (JobRunning(j) ? Elapsed(j.StartedAt, DateTimeOffset.Now) : Elapsed(j.StartedAt, j.CompletedAt))
            : "—";

    /// <summary>
    /// Formats a time span for display; a missing end gives a dash.
    /// </summary>
    private static string Elapsed(DateTimeOffset? from, DateTimeOffset? to)
    {
        if (from is null || to is null) return "—";
        // Fractions are truncated by the int cast, and a negative span, such as clocks
        // disagreeing, is clamped to zero.
        var seconds = (int)Math.Max(0, (to.Value - from.Value).TotalSeconds);
        // From one minute up, minutes plus two-digit seconds, e.g. 125 gives "2m 05s"; below that
        // plain seconds, e.g. 42 gives "42s".
        return seconds >= 60 ? $"{seconds / 60}m {seconds % 60:D2}s" : $"{seconds}s";
    }

    private async Task OpenOnForge()
    {
        // Repeats the render-time URL check, so a missing URL is a no-op.
        if (Run.HtmlUrl is not { Length: > 0 } url) return;

        // With shell support the URL goes out as a command and the JavaScript path is never
        // touched.
        if (Shell.IsSupported)
        {
            await Dispatcher.SendAsync(new OpenExternalUrlCommand(url));
            return;
        }
        // The module is imported on first use and cached in _mod for later clicks and for
        // disposal.
        _mod ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/layout.js");
        await _mod.InvokeVoidAsync("openExternal", url);
    }

    private async Task Close()
    {
        // The component does not hide itself; closing is left entirely to the parent's callback.
        await OnClose.InvokeAsync();
    }

    private async Task OnKeyDown(KeyboardEventArgs e)
    {
        // Only Escape closes; every other key is ignored.
        if (e.Key == "Escape") await Close();
    }
}
