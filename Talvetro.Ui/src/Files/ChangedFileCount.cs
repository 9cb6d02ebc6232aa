using Talvetro.Services;

namespace Talvetro.Ui.Files;

/// <summary>
/// Counts the distinct paths of a <c>git status</c> listing — the changed-file
/// total. The output never dedupes: a staged file that is then edited again lists once per
/// half, so the header ("X changed files") reconciles with the rows below by the path, not by the line.
/// Pure: the host caches the last status and counts here, keeping the xUnit test free of the host.
/// </summary>
public static class ChangedFileCount
{
    public static int Of(GitStatus? status)
    {
        if (status is null || status.Files.Count == 0)
        {
            return 0;
        }

        // Ordinal set, so paths differing only in case count twice; duplicate rows of one path
        // count once.
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var file in status.Files)
        {
            paths.Add(file.Path);
        }

        return paths.Count;
    }
}
