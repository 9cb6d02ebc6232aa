using Talvetro.Services;

namespace Talvetro.Ui.State;

// Per-folder state for the Database tab: the selected connection (persisted to the
// folder's fact file) and the open-table pane.
public sealed class DbState
{
    private readonly Dictionary<string, string> selected = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DbTableRef> open = new(StringComparer.Ordinal);

    public event Action? Changed;
    public event Action? ConnectionsChanged;

    // Send a message to the main layout for state which is held there
    public void NotifyConnectionsChanged() => ConnectionsChanged?.Invoke();

    /// <summary>
    /// A null folder answers null before reaching the dictionary, whose lookup would throw on a
    /// null key.
    /// </summary>
    public string? SelectedConnection(string? folder) => folder is not null && selected.TryGetValue(folder, out var id) ? id : null;

    public void SelectConnection(string folder, string connId)
    {
        selected[folder] = connId;
        open.Remove(folder);   // the table stored on the other connection is meaningless here
        Changed?.Invoke();
    }

    public void ClearConnection(string folder)
    {
        // The non-short-circuiting | runs both removals even when the first succeeds; Changed
        // fires only if either map held the folder.
        if (selected.Remove(folder) | open.Remove(folder)) Changed?.Invoke();
    }

    public DbTableRef? OpenTable(string? folder) => folder is not null && open.TryGetValue(folder, out var t) ? t : null;

    public bool IsTableOpen(string? folder) => OpenTable(folder) is not null;

    public void OpenTableFor(string folder, DbTableRef table)
    {
        open[folder] = table;
        Changed?.Invoke();
    }

    public void CloseTable(string folder)
    {
        if (open.Remove(folder)) Changed?.Invoke();
    }
}
