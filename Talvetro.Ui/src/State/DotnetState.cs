namespace Talvetro.Ui.State;

// The Build/Run switcher's selection per folder. Session-scoped (not persisted).
public sealed class DotnetState
{
    private readonly Dictionary<string, DotnetTab> tabs = new(StringComparer.Ordinal);

    public event Action? Changed;

    /// <summary>
    /// A folder never selected, or a null folder, defaults to Build.
    /// </summary>
    public DotnetTab Tab(string? folder) => folder is not null && tabs.TryGetValue(folder, out var t) ? t : DotnetTab.Build;

    public void SelectTab(string folder, DotnetTab tab) { tabs[folder] = tab; Changed?.Invoke(); }
}
