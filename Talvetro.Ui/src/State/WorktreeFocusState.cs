namespace Talvetro.Ui.State;

// Session cwd published by focused terminals, after shell-intercept unwinding.
// The top-bar venv indicator recomputes against the open FolderContext when this changes or
// the open page changes.
public sealed class WorktreeFocusState
{
    public string? ActiveCwd { get; private set; }
    public string? RepoRoot { get; private set; }

    public event Action? Changed;

    public void Set(string? cwd, string? repoRoot)
    {
        // Both pane managers publish an idle null snapshot when first connected. Do not make
        // that routine startup state look like a focus transition.
        if (string.Equals(cwd, ActiveCwd, StringComparison.Ordinal)
            && string.Equals(repoRoot, RepoRoot, StringComparison.Ordinal))
            return;
        ActiveCwd = cwd;
        RepoRoot = repoRoot;
        // Changed fires only when cwd or repo root differs, compared ordinally and
        // case-sensitively.
        Changed?.Invoke();
    }

    /// <summary>
    /// Clearing when both are already null is silent through the same equality check.
    /// </summary>
    public void Clear() => Set(null, null);
}
