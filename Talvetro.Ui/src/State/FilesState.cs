namespace Talvetro.Ui.State;

// The repo file currently open in the code editor. The editor is one shared full-page pane,
// so only one file is open at a time (mirroring ?file=). Also tracks whether the editor has
// unsaved changes, so the switcher can flag that before it's left.
public sealed class FilesState
{
    public string? Folder { get; private set; }
    public string? Path { get; private set; }
    public bool IsOpen => Path is not null;
    public bool EditorDirty { get; private set; }

    // Whether the open file should start in edit mode (e.g. opened from a search result).
    public bool OpenInEdit { get; private set; }

    // 1-based line to jump to when the file opens (?line=); null when not targeting a line.
    public int? TargetLine { get; private set; }

    public string? CommitSha { get; private set; }
    public string? CommitSubject { get; private set; }

    public event Action? Changed;

    // commitSha/commitSubject are non-null when the editor has been opened from the git log —
    // the editor then loads that blob and lets the page banner render its subject.
    public void Open(string folder, string path, bool openInEdit = false, int? line = null, string? commitSha = null, string? commitSubject = null)
    {
        // Every field is reset on open, so edit mode, a target line or a commit from the previous
        // file never carries over.
        Folder = folder; Path = path; EditorDirty = false; OpenInEdit = openInEdit; TargetLine = line;
        CommitSha = commitSha; CommitSubject = commitSubject;
        Changed?.Invoke();
    }

    public void Close()
    {
        // Closing with nothing open is a no-op and raises no Changed.
        if (Path is null) return;
        Folder = null; Path = null; EditorDirty = false; OpenInEdit = false; TargetLine = null;
        CommitSha = null; CommitSubject = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Raises no Changed; listeners see the new flag only when they next read it.
    /// </summary>
    public void SetEditorDirty(bool dirty) => EditorDirty = dirty;
}
