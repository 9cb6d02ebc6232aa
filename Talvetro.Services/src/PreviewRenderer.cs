using System.Net;
using Markdig;

namespace Talvetro.Services;

/// <summary>
/// Renders markdown (through Markdig), HTML and SVG files to a whole HTML document, which the file
/// viewer shows in a sandboxed <c>srcdoc</c> iframe: no script runs there, so the file's own markup
/// is passed through as it is.
/// </summary>
public sealed class PreviewRenderer : IPreviewRenderer
{
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UseAdvancedExtensions().Build();

    public bool CanRender(string relativePath) =>
        Path.GetExtension(relativePath).ToLowerInvariant() is ".md" or ".markdown" or ".html" or ".htm" or ".svg";

    /// <param name="theme">"light" gives dark text on white; anything else the dark colours.</param>
    public string RenderHtml(string relativePath, IReadOnlyList<string> lines, string theme)
    {
        var text = string.Join("\n", lines);
        switch (Path.GetExtension(relativePath).ToLowerInvariant())
        {
            case ".html" or ".htm":
                // A page is its own document.
                return text;
            case ".svg":
                return Document(relativePath, theme, "body{margin:0;min-height:100vh;display:grid;place-items:center}svg{max-width:100%;height:auto}", text);
            default:
                return Document(relativePath, theme, MarkdownCss, Markdown.ToHtml(text, Pipeline));
        }
    }

    private static string Document(string relativePath, string theme, string css, string body)
    {
        var (fg, bg, muted) = theme == "light" ? ("#1f2328", "#ffffff", "#d0d7de") : ("#e6edf3", "#0d1117", "#30363d");
        var scheme = theme == "light" ? "light" : "dark";
        return $$"""
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"><title>{{WebUtility.HtmlEncode(Path.GetFileName(relativePath))}}</title>
            <style>:root{color-scheme:{{scheme}};--fg:{{fg}};--bg:{{bg}};--muted:{{muted}}}
            body{color:var(--fg);background:var(--bg);font-family:system-ui,sans-serif}{{css}}</style></head>
            <body>{{body}}</body></html>
            """;
    }

    private const string MarkdownCss =
        "body{max-width:900px;margin:0 auto;padding:24px;line-height:1.6}" +
        "pre,code{font-family:ui-monospace,monospace;font-size:90%}" +
        "pre{padding:12px;overflow:auto;border:1px solid var(--muted);border-radius:6px}" +
        "table{border-collapse:collapse}th,td{border:1px solid var(--muted);padding:4px 10px}" +
        "blockquote{margin:0;padding-left:12px;border-left:3px solid var(--muted)}img{max-width:100%}a{color:#4f8cff}";
}
