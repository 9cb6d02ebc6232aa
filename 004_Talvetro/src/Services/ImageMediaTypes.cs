namespace Talvetro.Services;

/// <summary>Image media types by file extension (what the viewer shows as an image and the raw endpoint serves).</summary>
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

    /// <summary>The image media type for the path's extension, or null when it is not an image.</summary>
    public static string? ForPath(string path) =>
        ByExtension.TryGetValue(Path.GetExtension(path), out var type) ? type : null;

    public static bool IsImage(string path) => ForPath(path) is not null;

    public static bool IsSvg(string path) =>
        string.Equals(Path.GetExtension(path), ".svg", StringComparison.OrdinalIgnoreCase);
}
