namespace Talvetro.Services;

/// <summary>Clones a repository into a local folder.</summary>
public interface IGitCloneService
{
    /// <summary>
    /// Branch is required here; the contract gives no default branch to clone.
    /// </summary>
    Task<CloneResult> CloneAsync(string cloneUrl, string destDir, string branch, CancellationToken ct = default);
}

/// <summary>Whether a clone succeeded; <c>Error</c> carries git's message when it did not.</summary>
public sealed record CloneResult(bool Ok, string? Error = null);
