namespace Talvetro.Services;

/// <summary>Clones with <c>git clone</c>; a failure carries the end of git's error output.</summary>
public sealed class GitCloneService : IGitCloneService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);
    private const int MaxOutputChars = 256 * 1024;
    private const int MaxErrorChars = 2000;

    /// <summary>An empty <paramref name="branch"/> (the session page sends one) takes the remote's default.</summary>
    public async Task<CloneResult> CloneAsync(string cloneUrl, string destDir, string branch, CancellationToken ct = default)
    {
        var dest = Path.GetFullPath(destDir);
        var parent = Path.GetDirectoryName(dest) ?? dest;
        Directory.CreateDirectory(parent);

        string[] args = string.IsNullOrEmpty(branch)
            ? ["clone", "--", cloneUrl, dest]
            : ["clone", "--branch", branch, "--", cloneUrl, dest];
        var result = await ProcessRunner.RunBoundedAsync("git", parent, Timeout, MaxOutputChars, ct, args).ConfigureAwait(false);
        if (result.ExitCode == 0)
            return new CloneResult(true);
        if (result.TimedOut)
            return new CloneResult(false, "git clone timed out.");
        var error = result.StdErr.Trim();
        return new CloneResult(false, error.Length > MaxErrorChars ? error[^MaxErrorChars..] : error);
    }
}
