using Microsoft.AspNetCore.Components;
using Talvetro.Cqrs;
using Talvetro.Operations.Dotnet;
using Talvetro.Services;
using Talvetro.Ui.State;

namespace Talvetro.Ui.Components.Dotnet;

/// <summary>
/// The .NET module's panel body. It lists the solutions found under <see cref="Cwd"/> and
/// offers solution, configuration, run-target and build-scope choices. These are remembered
/// per folder, and actions launch as terminal sessions.
/// </summary>
public partial class DotnetPanel
{
    private enum Menu
    {
        None,
        Solution,
        Config,
        Run,
        Build,
    }

    /// <summary>Every action, in the order the tiles show them.</summary>
    private static readonly DotnetAction[] Actions =
        { DotnetAction.Clean, DotnetAction.Restore, DotnetAction.Build, DotnetAction.Test, DotnetAction.Run, DotnetAction.Watch };

    private string _error;
    private bool _secretsSupported;
    private int? _secretCount;
    private DotnetWorkspace _ws;
    private string _loadedFor;
    private Menu _openMenu = Menu.None;
    private string _config;
    private string _runProject;
    private string _buildProject;
    private string _runArgs;
    private string _solution;
    private bool _loading = true;

    [Parameter]
    public string Cwd { get; set; }

    [Parameter]
    public EventCallback<string> OnLaunched { get; set; }

    [Parameter, EditorRequired]
    public string Folder { get; set; } = "";

    [Parameter]
    public IReadOnlyCollection<string> LiveActions { get; set; } = Array.Empty<string>();

    /// <summary>The tab this folder has open.</summary>
    private DotnetTab Tab => DotnetView.Tab(Folder);

    private void SelectTab(DotnetTab tab)
    {
        _openMenu = Menu.None;
        DotnetView.SelectTab(Folder, tab);
    }

    /// <summary>The folder scanned for a workspace: the terminal's working folder, else the panel's folder.</summary>
    private string Root => string.IsNullOrEmpty(Cwd) ? Folder : Cwd;

    private IReadOnlyList<DotnetProject> Runnable => _ws?.Projects.Where(p => p.Kind == DotnetProjectKind.Runnable).ToArray() ?? [];

    /// <summary>Projects that can't be run — libraries and tests.</summary>
    private IReadOnlyList<DotnetProject> NotRunnable => _ws?.Projects.Where(p => p.Kind != DotnetProjectKind.Runnable).ToArray() ?? [];

    /// <summary>The selected run target, falling back to the first runnable project.</summary>
    private DotnetProject RunProject => _ws?.Projects.FirstOrDefault(p => p.Path == _runProject) ?? Runnable.FirstOrDefault();

    /// <summary>The selected build scope, or <c>null</c> for the whole solution.</summary>
    private DotnetProject BuildProject => _buildProject is null ? null : _ws?.Projects.FirstOrDefault(p => p.Path == _buildProject);
    private IReadOnlyList<string> ArgTokens => DotnetRunArgs.Split(_runArgs);
    private DotnetSolutionRef SelectedSolution => _ws?.Candidates.FirstOrDefault(s => s.Path == _ws.SolutionPath);

    /// <summary>The display folder of <see cref="SelectedSolution"/> — <c>/</c> separators, no file name.</summary>
    private string SolutionFolder
    {
        get
        {
            var rel = SelectedSolution?.RelPath;
            var slash = rel?.LastIndexOf('/') ?? -1;
            return slash > 0 ? rel[..slash] : null;
        }
    }

    /// <summary><c>slnx</c> for the new flat-list format, <c>sln</c> for the classic one.</summary>
    private static string SolutionKind(string fileName)
        => fileName.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase) ? "slnx" : "sln";

    protected override async Task OnParametersSetAsync()
    {
        if (!string.Equals(_loadedFor, Root, StringComparison.Ordinal)) await LoadAsync();
    }

    private async Task ReloadAsync()
    {
        _openMenu = Menu.None;
        _error = null;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var folder = Root;
        _loadedFor = folder;
        _loading = true;
        try
        {
            var ws = await Dispatcher.SendAsync(new GetDotnetWorkspaceQuery(folder));
            // A reply for a folder that is no longer shown is dropped.
            if (!string.Equals(folder, Root, StringComparison.Ordinal)) return;
            _ws = ws;
            var prefs = await Dispatcher.SendAsync(new GetDotnetPrefsQuery(Folder));
            ApplyPrefs(prefs);
            _secretsSupported = await Dispatcher.SendAsync(new IsUserSecretsSupportedQuery());
        }
        catch (Exception e)
        {
            // Report and offer nothing to launch rather than failing the whole panel.
            _ws = null;
            _error = e.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Picks the selections up — a saved choice that no longer exists falls back to the first
    /// option, or to the whole solution for the build scope.
    /// </summary>
    private void ApplyPrefs(DotnetPrefs prefs)
    {
        if (_ws is not { IsDotnet: true })
        {
            return;
        }

        _solution = _ws.SolutionPath;
        _config = _ws.Configurations.FirstOrDefault(c => c == prefs?.Configuration)
                     ?? _ws.Configurations.FirstOrDefault();
        _runProject = Runnable.FirstOrDefault(p => p.Path == prefs?.RunProjectPath)?.Path
                     ?? Runnable.FirstOrDefault()?.Path;
        _buildProject = _ws.Projects.FirstOrDefault(p => p.Path == prefs?.BuildProjectPath)?.Path;
        _runArgs = prefs?.RunArgs;
    }

    /// <summary>A blank box sends no arguments.</summary>
    private string Args => string.IsNullOrWhiteSpace(_runArgs) ? null : _runArgs;

    private void ToggleMenu(Menu menu) => _openMenu = _openMenu == menu ? Menu.None : menu;

    /// <summary>
    /// Switching solutions resets every selection that named a project inside the last one;
    /// picking the current one only closes the menu.
    /// </summary>
    private async Task PickSolutionAsync(string path)
    {
        _openMenu = Menu.None;
        if (string.Equals(path, _solution, StringComparison.Ordinal))
        {
            return;
        }

        _solution = path;
        _runProject = null;
        _buildProject = null;
        await SavePrefsAsync();
        await LoadAsync();
    }

    private Task PickConfigAsync(string config)
    {
        _config = config;
        _openMenu = Menu.None;
        return SavePrefsAsync();
    }

    private Task PickRunAsync(string path)
    {
        _runProject = path;
        _openMenu = Menu.None;
        return SavePrefsAsync();
    }

    private Task PickBuildAsync(string path)
    {
        _buildProject = path;
        _openMenu = Menu.None;
        return SavePrefsAsync();
    }

    /// <summary>Keystrokes only move the local echo; <c>@onchange</c> is what persists them.</summary>
    private void OnArgsInput(ChangeEventArgs e) => _runArgs = e.Value as string;

    private Task OnArgsCommitAsync(ChangeEventArgs e)
    {
        _runArgs = e.Value as string;
        return SavePrefsAsync();
    }

    /// <summary>Saves the selections for this folder; a failure is shown in the panel.</summary>
    private async Task SavePrefsAsync()
    {
        try
        {
            await Dispatcher.SendAsync(new SetDotnetPrefsCommand(Folder, new DotnetPrefs(_config, _runProject, _buildProject, _solution, Args)));
        }
        catch (Exception e)
        {
            _error = e.Message;
        }
    }

    /// <summary>
    /// <c>run</c> and <c>watch</c> need a launch project dotnet can host, and <c>test</c> can't run a
    /// .NET Framework assembly at all.
    /// </summary>
    private bool CanRun(DotnetAction action) => action switch
    {
        DotnetAction.Watch or DotnetAction.Run => RunProject is not null && !RunProject.IsLegacy,
        DotnetAction.Test => !RequiresMsBuild,
        _ => true,
    };

    private bool RequiresMsBuild => _ws?.RequiresMsBuild ?? false;

    /// <summary>Whether the host lists the action as live.</summary>
    private bool IsLive(DotnetAction action) => LiveActions.Contains(action.ToString(), StringComparer.Ordinal);

    /// <summary>Runs the action and opens the resulting terminal; a failure is shown in the panel.</summary>
    private async Task LaunchAsync(DotnetAction action)
    {
        _error = null;
        _openMenu = Menu.None;
        try
        {
            var result = await Dispatcher.SendAsync(new RunDotnetActionCommand(
                Folder, action, _config, RunProject?.Path, _buildProject, Cwd, _solution, Args));
            if (result.Ok)
            {
                await OnLaunched.InvokeAsync(result.SessionId);
            }
            else
            {
                _error = result.Error;
            }
        }
        catch (Exception e)
        {
            _error = e.Message;
        }
    }

    /// <summary>Why a tile is switched off — and, when it's live, what it actually runs.</summary>
    private string Tooltip(DotnetAction action) => action switch
    {
        DotnetAction.Run when RunProject is null => "No runnable project in this solution",
        DotnetAction.Run when RunProject.IsLegacy
            => $"{RunProject.Name} is .NET Framework — dotnet run can't run it",
        DotnetAction.Watch when RunProject is null => "No runnable project in this solution",
        DotnetAction.Watch when RunProject.IsLegacy
            => $"{RunProject.Name} is .NET Framework — dotnet watch doesn't support it",
        DotnetAction.Watch => "dotnet watch — rebuilds and restarts on change",
        DotnetAction.Test when RequiresMsBuild
            => "dotnet test can't run .NET Framework tests — use vstest.console",
        DotnetAction.Restore => RequiresMsBuild ? "msbuild /t:Restore — no configuration" : "dotnet restore — no configuration",
        DotnetAction.Build or DotnetAction.Clean when BuildsWithMsBuild => $"msbuild /t:{action} — .NET Framework target",
        _ => $"dotnet {action.ToString().ToLowerInvariant()}",
    };

    /// <summary>True when the action's effective scope is a .NET Framework project — <c>dotnet</c> can't build or clean it.</summary>
    private bool BuildsWithMsBuild => BuildProject?.IsLegacy ?? RequiresMsBuild;

    private static string ActionGlyph(DotnetAction action) => action switch
    {
        DotnetAction.Build => "layers",
        DotnetAction.Run => "play",
        DotnetAction.Test => "check",
        DotnetAction.Clean => "trash",
        DotnetAction.Restore => "download",
        _ => "refresh",
    };

    private static string KindLabel(DotnetProjectKind kind) => kind switch
    {
        DotnetProjectKind.Runnable => "exe",
        DotnetProjectKind.Test => "test",
        _ => "lib",
    };

    private static string KindClass(DotnetProjectKind kind) => kind switch
    {
        DotnetProjectKind.Runnable => "exe",
        DotnetProjectKind.Test => "test",
        _ => "",
    };

    /// <summary>The build command the current selections amount to.</summary>
    private string Echo()
    {
        if (_ws is null)
        {
            return "";
        }

        var target = BuildProject?.Name ?? _ws.SolutionName ?? "workspace";
        if (BuildsWithMsBuild)
        {
            return _config is null
                ? $"msbuild {target} /t:Build"
                : $"msbuild {target} /t:Build /p:Configuration={_config}";
        }

        return _config is null
            ? $"dotnet build {target}"
            : $"dotnet build {target} -c {_config}";
    }

    /// <summary>Shortens a path inside the user's home folder to start with <c>~</c>.</summary>
    private static string ShortPath(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "";
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home.Length > 0 && path.StartsWith(home, StringComparison.Ordinal)
            ? "~" + path[home.Length..]
            : path;
    }
}
