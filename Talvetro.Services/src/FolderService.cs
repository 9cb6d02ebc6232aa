namespace Talvetro.Services;

/// <summary>
/// <see cref="IFolderService"/> over the real file system. Every path is made absolute (which
/// resolves ".." segments) and must stay under the agent's root; the rules otherwise match
/// <see cref="DemoFolderService"/>.
/// </summary>
public sealed class FolderService : IFolderService
{
    // Paths compare as the file system does: case-insensitively only on Windows.
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <inheritdoc />
    public string Canonicalize(string path, string root)
    {
        // Empty means the root.
        var full = Normalize(string.IsNullOrWhiteSpace(path) ? root : path);
        if (!IsWithinRoot(full, root))
            throw new UnauthorizedAccessException($"Path '{full}' escapes root '{root}'.");
        return full;
    }

    /// <inheritdoc />
    public IReadOnlyList<FolderEntry> ListChildren(string path, string root)
    {
        var target = Canonicalize(path, root);
        // A folder that is not there (any more) lists as empty rather than throwing.
        if (!Directory.Exists(target)) return [];
        return Directory.EnumerateDirectories(target)
            .Select(dir => new FolderEntry(dir, Path.GetFileName(dir)))
            .Where(e => !e.Name.StartsWith('.'))
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <inheritdoc />
    public FolderEntry CreateFolder(string parent, string name, string root)
    {
        // Rejects separators and "..", so the new folder is always a direct child of the parent.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            throw new ArgumentException("Invalid folder name.", nameof(name));
        var target = Canonicalize(parent, root);
        var path = Path.Combine(target, name.Trim());
        Directory.CreateDirectory(path);
        return new FolderEntry(path, Path.GetFileName(path));
    }

    /// <inheritdoc />
    public IReadOnlyList<FolderEntry> Breadcrumbs(string path, string root)
    {
        var target = Canonicalize(path, root);
        var rootFull = Normalize(root);
        var rootName = Path.GetFileName(rootFull);
        var trail = new List<FolderEntry> { new(rootFull, rootName.Length > 0 ? rootName : rootFull) };
        var current = rootFull;
        foreach (var segment in target[rootFull.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            trail.Add(new FolderEntry(current, segment));
        }
        return trail;
    }

    /// <inheritdoc />
    public bool Exists(string path) => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path);

    /// <inheritdoc />
    public bool IsWithinRoot(string path, string root)
    {
        var full = Normalize(path);
        var rootFull = Normalize(root);
        // The separator check keeps "/home/ann2" out of root "/home/ann".
        return string.Equals(full, rootFull, PathComparison)
            || full.StartsWith(Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar, PathComparison);
    }

    /// <summary>Absolute, without a trailing separator (unless it is a drive or file-system root).</summary>
    private static string Normalize(string path)
    {
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    }
}
