namespace Talvetro.Services;

/// <summary>Directory listing and folder operations.</summary>
public interface IFolderService
{
    /// <summary>
    /// Unlike Exists, these path operations take the allowed root as their last argument.
    /// </summary>
    string Canonicalize(string path, string root);

    IReadOnlyList<FolderEntry> ListChildren(string path, string root);

    FolderEntry CreateFolder(string parent, string name, string root);

    IReadOnlyList<FolderEntry> Breadcrumbs(string path, string root);

    /// <summary>Whether a directory exists at <paramref name="path"/>.</summary>
    bool Exists(string path);

    /// <summary>Whether <paramref name="path"/> is inside the allowed <paramref name="root"/>.</summary>
    bool IsWithinRoot(string path, string root);
}

/// <summary>One folder: its full path and display name.</summary>
public sealed record FolderEntry(string Path, string Name);
