namespace Talvetro.Ui.Files;

/// <summary>
/// Decides how ctrl/⌘+F in a file view reaches its find bar: the editor's own panel, or the app bar
/// over a raw preview.
/// </summary>
public static class FindOpenPlanner
{
    public static FindOpenAction Plan(string view, string previewMode, bool canRender)
    {
        // Edit view always uses the editor panel, whatever the preview mode.
        if (string.Equals(view, "edit", StringComparison.Ordinal))
        {
            return FindOpenAction.EditorPanel;
        }

        // A rendered preview switches to raw first; the find bar then opens in the app bar.
        if (string.Equals(view, "preview", StringComparison.Ordinal) && canRender && string.Equals(previewMode, "rendered", StringComparison.Ordinal))
        {
            return FindOpenAction.SwitchToRawThenAppBar;
        }

        // Covers raw previews, rendered mode that cannot render, and any other view value.
        return FindOpenAction.AppBar;
    }
}
