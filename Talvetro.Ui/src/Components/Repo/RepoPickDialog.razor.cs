using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Components;

using Talvetro.Cqrs;
using Talvetro.Operations.Gitea;
using Talvetro.Operations.GitLab;
using Talvetro.Operations.Repo;

using RepoServices = Talvetro.Services;

namespace Talvetro.Ui.Components.Repo;

/// <summary>
/// Bound-repository switcher: lists the repositories the <em>currently
/// selected</em> connection can see and writes the choice straight into the
/// workspace via <see cref="SetWorkspaceRepoOverrideCommand"/>.
///
/// <para>When both forges are connected a Gitea/GitLab segmented control
/// appears, so the user can point this folder at either one. Switching
/// providers does not reset the search text but does clear the selection
/// — a Gitea repo can never be written as a GitLab binding.</para>
/// </summary>
public partial class RepoPickDialog : ComponentBase
{
    [Inject] private IDispatcher Dispatcher { get; set; } = null!;

    /// <summary>Workspace folder being rebound.</summary>
    [Parameter] public string Folder { get; set; } = "";

    [Parameter] public RepoServices.RepoBinding? Current { get; set; }

    /// <summary>Which forge the dialog opens onto.</summary>
    [Parameter] public string InitialProvider { get; set; } = "gitea";

    /// <summary>Forge host name shown in the filter placeholder.</summary>
    [Parameter] public string? Host { get; set; }

    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Fired after a successful bind.</summary>
    [Parameter] public EventCallback OnBound { get; set; }

    /// <summary>True when both forges are connected — gates the provider switch.</summary>
    [Parameter] public bool BothConnected { get; set; }

    private IReadOnlyList<PickRow> _repos = System.Array.Empty<PickRow>();
    private string _search = "";
    private bool _loading = true;
    private string _provider = "gitea";

    private string HostName => Host ?? "the server";

    private IReadOnlyList<PickRow> Filtered
    {
        get
        {
            var q = _search.Trim();
            if (q.Length == 0) return _repos;

            // Matches "owner/name" as one string, so a query like "team/ap" hits across the slash;
            // empty descriptions simply never match.
            return _repos
                .Where(r => (r.Owner + "/" + r.Name).Contains(q, System.StringComparison.OrdinalIgnoreCase)
                         || r.Description.Contains(q, System.StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    /// <summary>
    /// Owner groups sort case-insensitively, while rows inside a group keep the order the server
    /// returned.
    /// </summary>
    private IReadOnlyList<IGrouping<string, PickRow>> Owners =>
        Filtered.GroupBy(r => r.Owner).OrderBy(g => g.Key, System.StringComparer.OrdinalIgnoreCase).ToList();

    protected override async Task OnInitializedAsync()
    {
        // An unknown provider string falls back to Gitea rather than reaching the query dispatch,
        // where anything other than "gitlab" would list Gitea anyway.
        _provider = RepoProviders.IsKnown(InitialProvider) ? InitialProvider : "gitea";
        await LoadAsync();
    }

    private async Task SwitchProviderAsync(string provider)
    {
        // Clicking the already active provider is a no-op, so the current selection and list
        // survive.
        if (string.Equals(_provider, provider, System.StringComparison.Ordinal)) return;

        _provider = provider;
        _selected = null;
        await LoadAsync();
    }

    private PickRow? _selected;
    private string? _error;

    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        // Clearing the list before the query means a failed load shows the error over an empty
        // list, never the previous provider's rows.
        _repos = System.Array.Empty<PickRow>();
        // Forces a render so the loading message appears while the query is awaited; without it
        // the old state stays visible until the load finishes.
        StateHasChanged();

        try
        {
            _repos = _provider == "gitlab"
                ? (await Dispatcher.SendAsync(new ListGitLabReposQuery()))
                    .Select(r => new PickRow(r.Owner, r.Name, r.OwnerIsOrg, r.Private, r.Description)).ToArray()
                : (await Dispatcher.SendAsync(new ListGiteaReposQuery()))
                    .Select(r => new PickRow(r.Owner, r.Name, r.OwnerIsOrg, r.Private, r.Description)).ToArray();

            // Preselects the saved binding only when its provider matches the one being listed, so
            // switching to the other forge starts with nothing selected even if an owner/name pair
            // coincides.
            _selected = Current is not null && string.Equals(Current.Provider, _provider, System.StringComparison.Ordinal)
                ? _repos.FirstOrDefault(r => r.Owner == Current.Owner && r.Name == Current.Name)
                : null;
        }
        catch (System.Exception e)
        {
            // Only the message is kept; the dialog stays open and the bind button stays disabled
            // because the selection is left as it was before the load.
            _error = e.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task Cancel() => await OnClose.InvokeAsync();

    private async Task BindAsync()
    {
        // The button is disabled without a selection; this guards a click racing a reload that
        // cleared it.
        if (_selected is null) return;

        await Dispatcher.SendAsync(new SetWorkspaceRepoOverrideCommand(Folder, _provider, _selected.Owner, _selected.Name));
        await OnBound.InvokeAsync();
    }

    private sealed record PickRow(string Owner, string Name, bool OwnerIsOrg, bool Private, string Description);
}
