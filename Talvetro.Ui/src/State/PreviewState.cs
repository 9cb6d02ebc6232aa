namespace Talvetro.Ui.State;

// Which folders currently have their docs/ preview open — a per-folder toggle opened from
// the task list (like the right-dock tools), but a checked set because several folders can
// show a preview at once.
public sealed class PreviewState
{
    private readonly HashSet<string> open = new(StringComparer.Ordinal);

    public event Action? Changed;

    public bool IsOpen(string? folder) => folder is not null && open.Contains(folder);

    /// <summary>
    /// Raises Changed even when the folder was already open, unlike Hide.
    /// </summary>
    public void Open(string folder) { open.Add(folder); Changed?.Invoke(); }

    public void Hide(string folder) { if (open.Remove(folder)) Changed?.Invoke(); }

    // Restore a persisted state without notifying.
    public void Hydrate(string folder, bool open)
    {
        // Silent either way; adding a present folder or removing an absent one changes nothing.
        if (open) this.open.Add(folder);
        else this.open.Remove(folder);
    }
}
