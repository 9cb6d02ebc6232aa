using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Repo;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Repo;

/// <summary>
/// Starts one workflow run on the forge, without leaving Talvetro.
///
/// <para>
/// The flow is: choose a workflow, choose a branch from the forge's own list, then confirm. The
/// confirmation opens with <b>Cancel</b> focused, and while a dispatch is out nothing can close
/// the panel or start a second run.
/// </para>
///
/// <para>
/// When the forge refuses, the refusal is shown with the forge's own wording and a way forward.
/// Learned facts about a workflow (no manual trigger, needs inputs) are remembered per folder so
/// the list can show them.
/// </para>
/// </summary>
public partial class RepoRunDispatch : ComponentBase
{
	[Inject] private SettingsState Settings { get; set; } = null!;
	[Inject] private RepoState Repo { get; set; } = null!;
	[Inject] private IDispatcher Dispatcher { get; set; } = null!;

	/// <summary>The forge surface to dispatch against.</summary>
	[Parameter] public RepoBinding Binding { get; set; } = null!;

	/// <summary>
	/// The forge's own name, for the copy. Without it the panel says "the forge".
	/// </summary>
	[Parameter] public string? Host { get; set; }

	/// <summary>
	/// The local checkout this run is about, or <c>""</c> for none. It decides which branch counts
	/// as checked out and keys what is learned about a workflow.
	/// </summary>
	[Parameter] public string Folder { get; set; } = "";

	[Parameter] public EventCallback OnClose { get; set; }

	/// <summary>Fires after a run has been accepted, so the caller can re-read its list.</summary>
	[Parameter] public EventCallback OnStarted { get; set; }

	private readonly List<RepoWorkflow> _workflows = new();
	private readonly List<RepoRef> _refs = new();

	private RepoWorkflow? _workflow;
	private RepoRef? _ref;
	private int _step = 1;
	private string _wfFilter = "";
	private string _refFilter = "";
	private bool _loadingWorkflows = true;
	private bool _loadingRefs;
	private string? _wfError;
	private string? _refError;
	private bool _confirmOpen;
	private bool _dispatching;
	private RepoWriteFailure? _failure;
	private ElementReference _cancelButton;
	private bool _focusCancel;

	private string HostName => Host ?? "the forge";

	private bool CanRun => _workflow is not null && _ref is not null && !_dispatching;

	private IReadOnlyList<RepoWorkflow> ShownWorkflows => Match(_workflows, _wfFilter, w => w.Name + " " + w.File);

	private IReadOnlyList<RepoRef> ShownRefs => Match(_refs, _refFilter, r => r.Name);

	private static IReadOnlyList<T> Match<T>(List<T> all, string filter, Func<T, string> text)
	{
		if (string.IsNullOrWhiteSpace(filter))
			return all;

		return all.Where(x => text(x).Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
	}

	protected override async Task OnInitializedAsync()
	{
		await ReloadWorkflowsAsync();
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (!_focusCancel)
			return;

		_focusCancel = false;
		try
		{
			await _cancelButton.FocusAsync();
		}
		catch
		{
			// Focus is a courtesy; a button that is already gone is not an error.
		}
	}

	private async Task ReloadWorkflowsAsync()
	{
		_loadingWorkflows = true;
		_wfError = null;
		_failure = null;
		StateHasChanged();

		var result = await Dispatcher.SendAsync<RepoWorkflowsResult>(
			new ListRepoWorkflowsQuery(Binding.Provider, Binding.Owner, Binding.Name));

		_workflows.Clear();
		_workflows.AddRange(result.Workflows);
		_wfError = result.Error;
		_loadingWorkflows = false;

		if (_wfError is null && _workflows.Count == 1)
			await ChooseWorkflowAsync(_workflows[0]);
		else
			_step = 1;
	}

	private async Task ChooseWorkflowAsync(RepoWorkflow workflow)
	{
		var changed = _workflow?.Id != workflow.Id;
		_workflow = workflow;
		_failure = null;
		_step = 2;

		if (changed)
			_ref = null;

		if (_refs.Count == 0 || changed)
			await LoadRefsAsync();
	}

	private async Task LoadRefsAsync()
	{
		_loadingRefs = true;
		_refError = null;
		StateHasChanged();

		var result = await Dispatcher.SendAsync<RepoRefsResult>(
			new ListRepoRefsQuery(Binding.Provider, Binding.Owner, Binding.Name, Folder));

		_refs.Clear();
		_refs.AddRange(result.Refs);
		_refError = result.Error;
		_loadingRefs = false;

		if (_refError is not null)
			return;

		var preferred = _refs.FirstOrDefault(r => r.IsCheckedOut) ?? _refs.FirstOrDefault(r => r.IsDefault);

		if (_refs.Count == 1)
			ChooseRef(_refs[0]);
		else if (preferred is not null)
			_ref = preferred;
	}

	private void ChooseRef(RepoRef reference)
	{
		_ref = reference;
		_failure = null;
		_step = 0;
	}

	private void EditStep(int step)
	{
		_failure = null;
		_step = step;
	}

	private void OpenConfirm()
	{
		if (!CanRun)
			return;

		_failure = null;
		_confirmOpen = true;
		_focusCancel = true;
	}

	private void CancelConfirm()
	{
		if (_dispatching)
			return;

		_confirmOpen = false;
	}

	private async Task DispatchAsync()
	{
		if (_dispatching || _workflow is null || _ref is null)
			return;

		_dispatching = true;
		StateHasChanged();

		try
		{
			var result = await Dispatcher.SendAsync<RepoDispatchResult>(
				new DispatchRepoWorkflowCommand(Binding.Provider, Binding.Owner, Binding.Name, _workflow.Id, _ref.Name, _workflow.Path));

			if (result.Started)
			{
				_confirmOpen = false;
				await OnStarted.InvokeAsync();
				await OnClose.InvokeAsync();
				return;
			}

			_confirmOpen = false;
			_failure = result.Failure;
			ApplyLearned(result.Failure);
		}
		finally
		{
			_dispatching = false;
		}
	}

	private void ApplyLearned(RepoWriteFailure? failure)
	{
		if (_workflow is null || failure is null)
			return;

		switch (failure.Kind)
		{
			case RepoWriteFailureKind.NotDispatchable:
				Repo.MarkWorkflow(Folder, _workflow.Id, RepoWorkflowMark.NoManualTrigger);
				_step = 1;
				break;

			case RepoWriteFailureKind.NeedsInputs:
				Repo.MarkWorkflow(Folder, _workflow.Id, RepoWorkflowMark.NeedsInputs);
				break;

			case RepoWriteFailureKind.RefGone:
				_step = 2;
				break;
		}
	}

	private void DismissFailure()
	{
		_failure = null;
	}

	private void OpenIntegrations()
	{
		Settings.Open("integrations");
	}

	private async Task CloseAsync()
	{
		if (_dispatching)
			return;

		await OnClose.InvokeAsync();
	}

	private static string MarkWord(RepoWorkflowMark mark) => mark switch
	{
		RepoWorkflowMark.NoManualTrigger => "no manual trigger",
		RepoWorkflowMark.NeedsInputs => "needs inputs",
		_ => "",
	};

	private static string RefQualifier(RepoRef r)
	{
		if (r.IsCheckedOut)
			return "your checked-out branch";

		return r.IsDefault ? "the default branch" : "a branch on the forge";
	}

	private static string RefusalGlyph(RepoWriteFailureKind kind) => kind switch
	{
		RepoWriteFailureKind.ScopeRefused
			or RepoWriteFailureKind.RepoRoleRefused
			or RepoWriteFailureKind.Unauthorized => "key",
		RepoWriteFailureKind.NotDispatchable => "dash-circle",
		RepoWriteFailureKind.NeedsInputs => "edit",
		_ => "warn",
	};

	private string RefusalTitle(RepoWriteFailureKind kind) => kind switch
	{
		RepoWriteFailureKind.ScopeRefused => "This " + ForgeName + " token can't start runs",
		RepoWriteFailureKind.RepoRoleRefused => "Your account can't start runs here",
		RepoWriteFailureKind.Unauthorized => "The connection to the forge is broken",
		RepoWriteFailureKind.NotDispatchable => WorkflowWord + " has no manual trigger",
		RepoWriteFailureKind.NeedsInputs => WorkflowWord + " needs inputs",
		RepoWriteFailureKind.RefGone => "That ref isn't on the forge",
		RepoWriteFailureKind.Gone => HostName + " no longer has that workflow",
		RepoWriteFailureKind.Network => "The forge couldn't be reached",
		_ => HostName + " didn't start the run",
	};

	private string ForgeName => RepoProviders.PanelTitle(Binding.Provider);

	private string WorkflowWord => _workflow?.Name is { Length: > 0 } name ? name : "This workflow";
}
