/*
 * Declares file operations on a workspace folder: building its tree, and reading, writing,
 * creating, moving, copying, renaming, deleting and uploading files. Every member takes the
 * workspace folder first, and the path arguments are relative to that folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talvetro.Services;

public interface IWorkspaceFiles
{
    Task<FileNode> TreeAsync(string folder, IReadOnlySet<string>? ignored = null, CancellationToken ct = default);
    string Move(string folder, string sourceRel, string destDirRel);
    string Copy(string folder, string sourceRel, string destDirRel);
    string Duplicate(string folder, string sourceRel);
    string Rename(string folder, string rel, string newName);
    void Delete(string folder, string rel);
    string ResolveFull(string folder, string rel);
    FileStat Stat(string folder, string rel);
    string ReadText(string folder, string rel);
    void WriteFile(string folder, string rel, string content);
    string CreateFile(string folder, string destDirRel, string name);
    string CreateFolder(string folder, string destDirRel, string name);
    bool Exists(string folder, string destDirRel, string name);
    string NextUploadName(string folder, string destDirRel, string name);
    /// <summary>
    /// The upload content comes from a caller-supplied Stream, and the overwrite flag is the
    /// caller's choice of whether an existing file at that name may be replaced.
    /// </summary>
    Task<string> SaveUploadAsync(string folder, string destDirRel, string relName, Stream content, bool overwrite, CancellationToken cancellationToken = default);
}

/// <summary>A file or folder of a workspace tree; paths are '/'-separated and relative to the workspace.</summary>
public sealed record FileNode(string Path, string Name, bool IsDirectory, IReadOnlyList<FileNode> Children);

public sealed record FileStat(long SizeBytes, bool IsBinary);
