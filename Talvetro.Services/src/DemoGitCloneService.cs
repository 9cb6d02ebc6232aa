namespace Talvetro.Services;

/// <summary>Demo clones always succeed and write nothing.</summary>
public sealed class DemoGitCloneService : IGitCloneService
{
    public Task<CloneResult> CloneAsync(string cloneUrl, string destDir, string branch, CancellationToken ct = default) =>
        Task.FromResult(new CloneResult(true));
}
