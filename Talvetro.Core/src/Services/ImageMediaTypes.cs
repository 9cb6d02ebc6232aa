namespace Talvetro.Services;

/// <summary>The image types the file viewer shows as pictures, keyed by file extension.</summary>
public static class ImageMediaTypes
{
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".bmp"] = "image/bmp",
        [".ico"] = "image/x-icon",
        [".avif"] = "image/avif",
        [".svg"] = "image/svg+xml",
    };

    /// <returns>The media type for the path's extension, or null when it is not an image.</returns>
    public static string? ForPath(string path) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(path));

    public static bool IsImage(string path) => ForPath(path) is not null;

    /// <summary>SVG is text as well as an image, so the viewer can also show its source.</summary>
    public static bool IsSvg(string path) =>
        string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);
}
