/*
 * Serves the fixed demo trees from DemoTrees as if they were a workspace folder: the tree, file
 * size and text come from the demo nodes. Path-changing operations (move, copy, duplicate, rename,
 * create) only validate names and compute the relative path the result would have. Write and
 * delete calls do nothing. Relative paths use '/' and are joined onto a destination directory,
 * with an empty destination meaning the root.
 */
namespace Talvetro.Services;

/// <summary>
/// Reads the fixed demo trees. Writes are accepted but never persisted and never touch the disk.
/// </summary>
public sealed class DemoWorkspaceFiles : IWorkspaceFiles
{
    public Task<FileNode> TreeAsync(
        string folder,
        IReadOnlySet<string>? ignored = null,
        CancellationToken ct = default)
    {
        // The demo tree is chosen by the folder string alone; nothing is read from disk.
        var tree = DemoTrees.ForFolder(folder);

        // The root's display name is the last path segment, e.g. "demo/shop/" trims to "demo/shop"
        // and yields "shop".
        var trimmed = folder.TrimEnd('/');
        var name = trimmed.Contains('/') ? trimmed[(trimmed.LastIndexOf('/') + 1)..] : trimmed;

        // The root node has an empty relative path, and its descendants get '/'-joined paths
        // relative to it through Convert.
        return Task.FromResult(new FileNode("", name, true, Convert(tree.Root, "")));
    }

    /// <summary>
    /// Returns the destination path without moving anything, e.g. "docs/a.txt" into "src/" gives
    /// "src/a.txt".
    /// </summary>
    public string Move(string folder, string sourceRel, string destDirRel)
    {
        var leaf = Leaf(sourceRel);
        return string.IsNullOrEmpty(destDirRel) ? leaf : destDirRel.TrimEnd('/') + "/" + leaf;
    }

    /// <summary>
    /// Gives the copy a distinct leaf through CopyName, e.g. "a.txt" into an empty destination
    /// gives "a (copy).txt".
    /// </summary>
    public string Copy(string folder, string sourceRel, string destDirRel)
    {
        var leaf = CopyName(Leaf(sourceRel));
        return string.IsNullOrEmpty(destDirRel) ? leaf : destDirRel.TrimEnd('/') + "/" + leaf;
    }

    /// <summary>
    /// The copy stays beside its source, e.g. "docs/readme.md" gives "docs/readme (copy).md"; a
    /// top-level source gives just the leaf.
    /// </summary>
    public string Duplicate(string folder, string sourceRel)
    {
        var parent = Parent(sourceRel);
        var copy = CopyName(Leaf(sourceRel));
        return parent is { Length: > 0 } ? parent + "/" + copy : copy;
    }

    public string Rename(string folder, string rel, string newName)
    {
        // A new name must be a single segment, so separators of either kind are rejected before
        // any path is built.
        if (string.IsNullOrWhiteSpace(newName) || newName.Contains('/') || newName.Contains('\\'))
            throw new ArgumentException("Invalid name.", nameof(newName));

        var parent = Parent(rel);
        return parent is { Length: > 0 } ? parent + "/" + newName : newName;
    }

    public void Delete(string folder, string rel)
    {
    }

    public string ResolveFull(string folder, string rel) =>
        string.IsNullOrEmpty(rel) ? folder : folder.TrimEnd('/') + "/" + rel;

    /// <summary>
    /// The reported size is the character count of the preview lines joined with "\n", so it
    /// matches what ReadText returns; an unknown path gives null.
    /// </summary>
    public FileStat? Stat(string folder, string rel)
    {
        var node = DemoTrees.Find(folder, rel);
        return node is null ? null : new FileStat(string.Join("\n", DemoTrees.PreviewLines(node)).Length, false);
    }

    /// <summary>
    /// An unknown path reads as empty text rather than throwing.
    /// </summary>
    public string ReadText(string folder, string rel)
    {
        var node = DemoTrees.Find(folder, rel);
        return node is null ? "" : string.Join("\n", DemoTrees.PreviewLines(node));
    }

    public void WriteFile(string folder, string rel, string content)
    {
    }

    public string CreateFile(string folder, string destDirRel, string name)
    {
        // A null name becomes empty and is then rejected with the blank, "." and ".." cases.
        var n = name?.Trim() ?? string.Empty;

        if (n.Length == 0 || n is "." or ".." || n.Contains('/') || n.Contains('\\'))
            throw new ArgumentException("Invalid name.", nameof(name));

        return string.IsNullOrEmpty(destDirRel) ? n : destDirRel.TrimEnd('/') + "/" + n;
    }

    public string CreateFolder(string folder, string destDirRel, string name)
    {
        var n = name?.Trim() ?? string.Empty;

        if (n.Length == 0 || n is "." or ".." || n.Contains('/') || n.Contains('\\'))
            throw new ArgumentException("Invalid name.", nameof(name));

        return string.IsNullOrEmpty(destDirRel) ? n : destDirRel.TrimEnd('/') + "/" + n;
    }

    /// <summary>
    /// Names compare ordinally, so "Readme.md" and "readme.md" differ; a destination that does not
    /// resolve to a directory reports false.
    /// </summary>
    public bool Exists(string folder, string destDirRel, string name)
    {
        var parent = DescendTo(DemoTrees.ForFolder(folder).Root, destDirRel);
        return parent is not null && parent.Any(n => string.Equals(n.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Numbers a clashing name until it is free, e.g. taken "photo.png" gives "photo (1).png", then
    /// "photo (2).png"; ".env" has its dot at index 0, so it gives ".env (1)".
    /// </summary>
    public string NextUploadName(string folder, string destDirRel, string name)
    {
        if (!Exists(folder, destDirRel, name)) return name;

        var dot = name.LastIndexOf('.');
        var stem = dot > 0 ? name[..dot] : name;
        var ext = dot > 0 ? name[dot..] : "";

        var n = 1;
        string candidate;
        do candidate = $"{stem} ({n++}){ext}";
        while (Exists(folder, destDirRel, candidate));

        return candidate;
    }

    /// <summary>
    /// Reads the stream to completion to preserve the real service's contract, then records
    /// nothing — the demo tree has no disk behind it. Reports the path that would have been
    /// written, so the UI behaves as it does against a real folder.
    /// </summary>
    public async Task<string> SaveUploadAsync(
        string folder,
        string destDirRel,
        string relName,
        Stream content,
        bool overwrite,
        CancellationToken cancellationToken = default)
    {
        // The stream is drained so the caller sees it consumed, as it would be by a real save.
        await content.CopyToAsync(Stream.Null, cancellationToken);

        // Backslashes are normalised, so relName "img\a.png" into "up" gives "up/img/a.png".
        return (string.IsNullOrEmpty(destDirRel) ? relName : destDirRel.TrimEnd('/') + "/" + relName)
            .Replace('\\', '/');
    }

    private static IReadOnlyList<DemoTrees.Node>? DescendTo(
        IReadOnlyList<DemoTrees.Node> root,
        string destDirRel)
    {
        // An empty destination means the root listing itself.
        if (string.IsNullOrEmpty(destDirRel)) return root;

        IReadOnlyList<DemoTrees.Node> level = root;
        // Each segment must match a directory child, so a file with the same name ends the walk
        // with null.
        foreach (var seg in destDirRel.Trim('/').Split('/'))
        {
            var child = level.FirstOrDefault(n => n.IsDir && string.Equals(n.Name, seg, StringComparison.Ordinal));
            if (child is null) return null;

            level = child.Children;
        }

        return level;
    }

    private static IReadOnlyList<FileNode> Convert(IReadOnlyList<DemoTrees.Node> nodes, string prefix) =>
        nodes.Select(n =>
        {
            var path = string.IsNullOrEmpty(prefix) ? n.Name : prefix + "/" + n.Name;
            return new FileNode(path, n.Name, n.IsDir, n.IsDir ? Convert(n.Children, path) : []);
        }).ToArray();

    /// <summary>
    /// A trailing slash is dropped first, so "docs/" gives "docs".
    /// </summary>
    private static string Leaf(string rel)
    {
        var trimmed = rel.TrimEnd('/');
        var i = trimmed.LastIndexOf('/');
        return i < 0 ? trimmed : trimmed[(i + 1)..];
    }

    /// <summary>
    /// A top-level path has no '/', so its parent is "" (the root).
    /// </summary>
    private static string Parent(string rel)
    {
        var trimmed = rel.TrimEnd('/');
        var i = trimmed.LastIndexOf('/');
        return i < 0 ? "" : trimmed[..i];
    }

    /// <summary>
    /// A dot at index 0 or no dot at all adds the suffix at the end, e.g. ".gitignore" gives
    /// ".gitignore (copy)"; otherwise it goes before the last dot, e.g. "a.tar.gz" gives "a.tar
    /// (copy).gz".
    /// </summary>
    private static string CopyName(string name)
    {
        var dot = name.LastIndexOf('.');
        return dot <= 0
            ? name + " (copy)"
            : name[..dot] + " (copy)" + name[dot..];
    }
}
