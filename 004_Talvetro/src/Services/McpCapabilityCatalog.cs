namespace Talvetro.Services;

/// <summary>One tier's read-only display state: scope, consequence, and whether it's granted.</summary>
/// <param name="Tier">The tier.</param>
/// <param name="Scope">What this tier may touch.</param>
/// <param name="Consequence">Short user-facing line describing what granting this tier implies.</param>
/// <param name="Granted">Whether this tier is currently granted for this capability.</param>
public sealed record McpTierState(
    McpTier Tier,
    string Scope,
    string Consequence,
    bool Granted);

/// <summary>One capability's read-only display state, paired with current grants.</summary>
/// <param name="Id">The capability this describes.</param>
/// <param name="Name">Display name.</param>
/// <param name="Cli">Install command.</param>
/// <param name="Tiers">The tiers, each with its grant state.</param>
/// <param name="Available">Whether this capability is available.</param>
/// <param name="UnavailableReason">When <paramref name="Available"/> is false, why.</param>
public sealed record McpCapabilityState(
    McpCapabilityId Id,
    string Name,
    string Cli,
    IReadOnlyList<McpTierState> Tiers,
    bool Available,
    string? UnavailableReason = null);

/// <summary>Builds the <c>"{capability}.{tier}"</c> grant key from a capability ID and a <see cref="McpTier"/>.</summary>
public static class McpGrantKey
{
    /// <summary>Lower-cased capability ID, a dot, then the lower-cased tier.</summary>
    public static string For(McpCapabilityId capability, McpTier tier)
        => $"{capability.ToString().ToLowerInvariant()}.{tier.ToString().ToLowerInvariant()}";
}
