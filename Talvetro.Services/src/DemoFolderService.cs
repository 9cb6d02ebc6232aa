/*
 * Browses a synthetic directory tree held in DemoData.FsRoots, treating paths as "/"-separated
 * strings that are normalized before any comparison. ListChildren, CreateFolder and Breadcrumbs
 * all pass through Canonicalize, which substitutes the root for a blank path and throws when the
 * result lies outside the root. Navigate walks the tree one segment at a time. CreateFolder adds a
 * node to that shared tree and also records the path, so Exists reports it even when no node could
 * be attached.
 */
using System.Collections.Concurrent;

namespace Talvetro.Services;

/// <summary>
/// Demo-mode <see cref="IFolderService"/>: browses the synthetic demo filesystem
/// (<see cref="DemoData.FsRoots"/>), normalizing backslashes and trailing slashes before the
/// root-containment check.
/// </summary>
public sealed class DemoFolderService : IFolderService
{
    // Folders made by CreateFolder, so Exists reports them.
    private readonly ConcurrentDictionary<string, byte> created = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public string Canonicalize(string path, string root)
    {
        // Normalize before the containment check, and coerce empty to root.
        var normalized = Normalize(string.IsNullOrWhiteSpace(path) ? root : path);
        // IsWithinRoot normalizes the root as well, so a root given with backslashes or a trailing
        // slash still matches.
        if (!IsWithinRoot(normalized, root))
            throw new UnauthorizedAccessException($"Path '{normalized}' escapes root '{root}'.");
        return normalized;
    }

    /// <inheritdoc />
    public IReadOnlyList<FolderEntry> ListChildren(string path, string root)
    {
        var target = Canonicalize(path, root);
        var node = Navigate(target);
        // A path that is inside the root but absent from the tree lists as empty instead of
        // failing.
        if (node is null) return [];
        // Hidden dotfolders never appear in a listing.
        return node.Children.Keys
            .Where(name => !name.StartsWith('.'))
            .OrderBy(name => name, StringComparer.Ordinal)
            .Select(name => new FolderEntry(target.TrimEnd('/') + "/" + name, name))
            .ToArray();
    }

    /// <inheritdoc />
    public FolderEntry CreateFolder(string parent, string name, string root)
    {
        // ".." is rejected anywhere in the name, so "a..b" fails too.
        if (string.IsNullOrWhiteSpace(name) || name.Contains('/') || name.Contains('\\') || name.Contains(".."))
            throw new ArgumentException("Invalid folder name.", nameof(name));
        var target = Canonicalize(parent, root);
        var node = Navigate(target);
        // An existing child is left untouched. If the parent does not exist, no node is added, yet
        // the path is still recorded and returned.
        if (node is not null && !node.Children.ContainsKey(name))
            node.Children[name] = new DemoData.FsDir();
        var path = target.TrimEnd('/') + "/" + name;
        created[path] = 1;
        return new FolderEntry(path, name);
    }

    /// <inheritdoc />
    public IReadOnlyList<FolderEntry> Breadcrumbs(string path, string root)
    {
        var target = Canonicalize(path, root);
        var rootNorm = Normalize(root);
        var segments = new List<FolderEntry> { new(rootNorm, LeafName(rootNorm)) };
        // For example, root "/workspace" and path "/workspace/atlas-api/src" yield "/workspace",
        // "/workspace/atlas-api" and "/workspace/atlas-api/src".
        if (target.Length > rootNorm.Length)
        {
            var tail = target[rootNorm.Length..].Trim('/');
            var current = rootNorm;
            foreach (var seg in tail.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                current = current.TrimEnd('/') + "/" + seg;
                segments.Add(new FolderEntry(current, seg));
            }
        }
        return segments;
    }

    /// <inheritdoc />
    public bool Exists(string path)
    {
        var normalized = Normalize(path);
        if (created.ContainsKey(normalized)) return true; // create-folder made it real
        // /workspace/design-docs is always reported as missing.
        if (string.Equals(normalized, "/workspace/design-docs", StringComparison.Ordinal)) return false;
        return Navigate(normalized) is not null;
    }

    /// <inheritdoc />
    public bool IsWithinRoot(string path, string root)
    {
        var normalized = Normalize(path);
        var rootNorm = Normalize(root);
        // Requiring a "/" after the root keeps "/workspace2" outside root "/workspace". For root
        // "/", the prefix becomes "/", so every absolute path qualifies.
        return string.Equals(normalized, rootNorm, StringComparison.Ordinal)
            || normalized.StartsWith(rootNorm.TrimEnd('/') + "/", StringComparison.Ordinal);
    }

    private static string Normalize(string path)
    {
        // Demo mode: normalize to "/"-separated and drop a trailing separator.
        var p = (path ?? "").Replace('\\', '/').Trim();
        // The length guard keeps a lone "/" intact. A null path normalizes to an empty string.
        if (p.Length > 1) p = p.TrimEnd('/');
        return p;
    }

    private static string LeafName(string path)
    {
        var p = path.TrimEnd('/');
        var i = p.LastIndexOf('/');
        // A path with no "/" is returned whole as its own leaf.
        return i < 0 ? p : p[(i + 1)..];
    }

    /// <summary>Walk the synthetic tree by path; returns null if it does not exist.</summary>
    private static DemoData.FsDir? Navigate(string path)
    {
        var p = Normalize(path);
        foreach (var (rootPath, rootNode) in DemoData.FsRoots)
        {
            if (string.Equals(p, rootPath, StringComparison.Ordinal)) return rootNode;
            // The same slash-bounded prefix test as IsWithinRoot applies here. The first root in
            // enumeration order that matches wins.
            if (!p.StartsWith(rootPath.TrimEnd('/') + "/", StringComparison.Ordinal)) continue;

            var segments = p[rootPath.Length..].Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            var current = rootNode;
            foreach (var seg in segments)
            {
                // Any missing segment makes the whole path count as nonexistent.
                if (!current.Children.TryGetValue(seg, out var next))
                    return null;
                current = next;
            }
            return current;
        }
        return null;
    }
}
