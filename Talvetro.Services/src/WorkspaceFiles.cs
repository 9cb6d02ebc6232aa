namespace Talvetro.Services;

/// <summary>
/// The workspace folder on disk. Every path is taken relative to the folder and must stay inside
/// it, as /files/download checks; the methods that create or move an item return its new relative
/// path, named as <see cref="DemoWorkspaceFiles"/> names it.
/// </summary>
public sealed class WorkspaceFiles : IWorkspaceFiles
{
    /// <summary>A file is binary when a NUL byte shows up this near its start.</summary>
    private const int BinarySniffBytes = 8000;

    public Task<FileNode> TreeAsync(string folder, IReadOnlySet<string>? ignored = null, CancellationToken ct = default)
    {
        var root = Full(folder, "");
        // The root node has an empty path, so child paths come out relative, as in the demo.
        return Task.Run(() => new FileNode("", Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)), true, Children(root, "", ignored, ct)), ct);
    }

    public string Move(string folder, string sourceRel, string destDirRel)
    {
        var source = Item(folder, sourceRel);
        var dest = Path.Combine(Full(folder, destDirRel), Path.GetFileName(source));
        if (Path.Exists(dest))
            throw new IOException($"'{Path.GetFileName(dest)}' already exists there.");
        if (Directory.Exists(source)) Directory.Move(source, dest);
        else File.Move(source, dest);
        return Rel(folder, dest);
    }

    public string Copy(string folder, string sourceRel, string destDirRel) =>
        CopyInto(folder, Item(folder, sourceRel), Full(folder, destDirRel));

    public string Duplicate(string folder, string sourceRel)
    {
        var source = Item(folder, sourceRel);
        return CopyInto(folder, source, Path.GetDirectoryName(source)!);
    }

    public string Rename(string folder, string rel, string newName)
    {
        var source = Item(folder, rel);
        var dest = Path.Combine(Path.GetDirectoryName(source)!, ValidName(newName));
        if (Path.Exists(dest))
            throw new IOException($"'{Path.GetFileName(dest)}' already exists.");
        if (Directory.Exists(source)) Directory.Move(source, dest);
        else File.Move(source, dest);
        return Rel(folder, dest);
    }

    public void Delete(string folder, string rel)
    {
        var full = Item(folder, rel);
        if (Directory.Exists(full)) Directory.Delete(full, recursive: true);
        else File.Delete(full);
    }

    public string ResolveFull(string folder, string rel) => Full(folder, rel);

    /// <returns>Size and binary flag, or null when no file is at the path.</returns>
    public FileStat? Stat(string folder, string rel)
    {
        var full = Full(folder, rel);
        if (!File.Exists(full))
            return null;
        using var stream = File.OpenRead(full);
        var head = new byte[BinarySniffBytes];
        var read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        return new FileStat(stream.Length, Array.IndexOf(head, (byte)0, 0, read) >= 0);
    }

    public string ReadText(string folder, string rel)
    {
        var full = Full(folder, rel);
        // A missing file reads as empty text, as in the demo.
        return File.Exists(full) ? File.ReadAllText(full) : "";
    }

    public void WriteFile(string folder, string rel, string content) =>
        File.WriteAllText(Item(folder, rel), content);

    public string CreateFile(string folder, string destDirRel, string name)
    {
        var full = Path.Combine(Full(folder, destDirRel), ValidName(name));
        if (Path.Exists(full))
            throw new IOException($"'{Path.GetFileName(full)}' already exists.");
        new FileStream(full, FileMode.CreateNew).Dispose();
        return Rel(folder, full);
    }

    public string CreateFolder(string folder, string destDirRel, string name)
    {
        var full = Path.Combine(Full(folder, destDirRel), ValidName(name));
        if (Path.Exists(full))
            throw new IOException($"'{Path.GetFileName(full)}' already exists.");
        Directory.CreateDirectory(full);
        return Rel(folder, full);
    }

    public bool Exists(string folder, string destDirRel, string name) =>
        Path.Exists(Full(folder, Join(destDirRel, name)));

    public string NextUploadName(string folder, string destDirRel, string name)
    {
        if (!Exists(folder, destDirRel, name)) return name;

        // As in the demo: ".env" becomes ".env (1)" and "a.txt" becomes "a (1).txt".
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
    /// Writes one uploaded file; <paramref name="relName"/> may hold folders of its own, which are
    /// created. Without <paramref name="overwrite"/> an existing file keeps its name and the upload
    /// gets the next free one.
    /// </summary>
    public async Task<string> SaveUploadAsync(
        string folder,
        string destDirRel,
        string relName,
        Stream content,
        bool overwrite,
        CancellationToken cancellationToken = default)
    {
        var target = Item(folder, Join(destDirRel, relName.Replace('\\', '/')));
        var dir = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(dir);
        if (!overwrite && Path.Exists(target))
            target = Path.Combine(dir, NextUploadName(folder, Rel(folder, dir), Path.GetFileName(target)));

        await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write))
            await content.CopyToAsync(file, cancellationToken).ConfigureAwait(false);
        return Rel(folder, target);
    }

    /// <summary>
    /// The full path of <paramref name="rel"/> under <paramref name="folder"/> (the folder itself for
    /// an empty path); a path that leads outside the folder throws.
    /// </summary>
    internal static string Full(string folder, string rel)
    {
        var root = Path.GetFullPath(folder);
        var full = Path.GetFullPath(Path.Combine(root, (rel ?? "").Replace('/', Path.DirectorySeparatorChar)));
        if (!full.Equals(root, StringComparison.Ordinal)
            && !full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Path escapes the workspace folder.");
        return full;
    }

    /// <summary>Like <see cref="Full"/>, for an item that can be changed: never the folder itself.</summary>
    private static string Item(string folder, string rel)
    {
        var full = Full(folder, rel);
        if (full.Equals(Path.GetFullPath(folder), StringComparison.Ordinal))
            throw new UnauthorizedAccessException("The workspace folder itself cannot be changed.");
        return full;
    }

    private static IReadOnlyList<FileNode> Children(string dir, string prefix, IReadOnlySet<string>? ignored, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var nodes = new List<FileNode>();
        // Folders first, then files, each by name.
        foreach (var entry in new DirectoryInfo(dir).EnumerateFileSystemInfos()
                     .OrderBy(e => e is FileInfo)
                     .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase))
        {
            var path = prefix.Length == 0 ? entry.Name : prefix + "/" + entry.Name;
            if (entry.Name == ".git" || ignored?.Contains(path) == true)
                continue;
            var isDir = entry is DirectoryInfo;
            // A linked folder is listed but not walked, so a link loop cannot recurse forever.
            var children = isDir && entry.LinkTarget is null ? Children(entry.FullName, path, ignored, ct) : [];
            nodes.Add(new FileNode(path, entry.Name, isDir, children));
        }
        return nodes;
    }

    /// <summary>Copies into <paramref name="destDir"/> under the next free "name (copy)" name.</summary>
    private static string CopyInto(string folder, string source, string destDir)
    {
        var name = Path.GetFileName(source);
        if (Directory.Exists(source) && (destDir + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new IOException("A folder cannot be copied into itself.");
        var dot = Directory.Exists(source) ? -1 : name.LastIndexOf('.');
        // As in the demo, the suffix goes before the extension, and at the end of a dotfile's name.
        var stem = dot > 0 ? name[..dot] : name;
        var ext = dot > 0 ? name[dot..] : "";
        var dest = Path.Combine(destDir, $"{stem} (copy){ext}");
        for (var n = 2; Path.Exists(dest); n++)
            dest = Path.Combine(destDir, $"{stem} (copy {n}){ext}");

        if (Directory.Exists(source)) CopyDirectory(source, dest);
        else File.Copy(source, dest);
        return Rel(folder, dest);
    }

    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var file in Directory.EnumerateFiles(source))
            File.Copy(file, Path.Combine(dest, Path.GetFileName(file)));
        foreach (var dir in Directory.EnumerateDirectories(source))
            CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
    }

    /// <summary>A single trimmed name: no separator, and not "." or "..".</summary>
    private static string ValidName(string name)
    {
        var n = name?.Trim() ?? string.Empty;
        if (n.Length == 0 || n is "." or ".." || n.Contains('/') || n.Contains('\\'))
            throw new ArgumentException("Invalid name.", nameof(name));
        return n;
    }

    private static string Join(string dirRel, string name) =>
        string.IsNullOrEmpty(dirRel) ? name : dirRel.TrimEnd('/') + "/" + name;

    private static string Rel(string folder, string full) =>
        Path.GetRelativePath(Path.GetFullPath(folder), full).Replace('\\', '/');
}
