namespace Talvetro.Ui.State;

// Which tool, if any, each folder has open in the right dock. The dock is one shared
// region: opening another tool on the same folder switches it (single-active model), so
// this must be shared too — a per-component toggle would let two tools claim the same
// folder at once. In-session only, like the top bar's other toggles.
public sealed class RightDockState
{
    private readonly Dictionary<string, RightDock> open = new(StringComparer.Ordinal);

    public event Action? Changed;

    public RightDock Which(string? folder) => folder is not null && open.TryGetValue(folder, out var k) ? k : RightDock.None;

    public bool IsOpen(string? folder, RightDock kind) => Which(folder) == kind;

    public void Toggle(string folder, RightDock kind)
    {
        // Toggling the open kind stores None and keeps the key; any other kind replaces the
        // current tool, so at most one is open per folder.
        open[folder] = Which(folder) == kind ? RightDock.None : kind;
        Changed?.Invoke();
    }

    public void Hide(string folder)
    {
        if (open.Remove(folder)) Changed?.Invoke();
    }

    // Restore a persisted state; called from the client snapshot, before the hosts render.
    public void Hydrate(string folder, RightDock kind)
    {
        // None removes the entry instead of storing it; no Changed is raised.
        if (kind == RightDock.None) open.Remove(folder);
        else open[folder] = kind;
    }
}
