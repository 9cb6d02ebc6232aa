namespace Talvetro.Services;

/// <summary>Renders a file's lines to HTML.</summary>
public interface IPreviewRenderer
{
    /// <summary>
    /// Check this before RenderHtml; both take the same relative path.
    /// </summary>
    bool CanRender(string relativePath);

    string RenderHtml(string relativePath, IReadOnlyList<string> lines, string theme);
}
