namespace Talvetro.Ui.State;

// The folder switcher's collapsed flag. The sidebar is one shared region (like the right dock:
// RightDockState), so its component and the task-list cards' hamburger toggles must share it —
// a per-component flag would leave the cards' toggle able to do nothing.
public sealed class SidebarState
{
    private bool userCollapsed;
    private bool compact;

    // Worktree detail views are height constrained: compact gears use the collapsed rail, while
    // the expanded gear keeps the normal switcher and user choice.
    public bool Compact => compact;

    /// <summary>
    /// Compact forces collapse without touching the user's choice; e.g. user expanded plus compact
    /// reads collapsed, and leaving compact shows expanded again.
    /// </summary>
    public bool Collapsed => compact || userCollapsed;

    public event Action? Changed;

    public void Toggle() => Set(!Collapsed);

    public void Set(bool collapsed)
    {
        var effective = Collapsed;
        userCollapsed = collapsed;
        // Notifies only when the effective state flips; changing the user flag while compact is
        // silent.
        if (Collapsed != effective) Changed?.Invoke();
    }

    public void SetCompact(bool value)
    {
        if (value == compact) return;
        var effective = Collapsed;
        compact = value;
        if (Collapsed != effective) Changed?.Invoke();
    }
}
