namespace Talvetro.Services;

/// <summary>Locates MSBuild.</summary>
public interface IMsBuildLocator
{
    /// <returns>Path to a usable executable, or null if none resolves.</returns>
    Task<string?> FindAsync(CancellationToken ct = default);
}
