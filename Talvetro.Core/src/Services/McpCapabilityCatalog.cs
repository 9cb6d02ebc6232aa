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

/// <summary>The user-facing text of each MCP capability and tier.</summary>
public static class McpCapabilityCatalog
{
    /// <summary>The capability's display name and the command-line tool behind it.</summary>
    public static (string Name, string Cli) Describe(McpCapabilityId capability) => capability switch
    {
        McpCapabilityId.Db => ("Database", "talvetro-db"),
        McpCapabilityId.Rename => ("C# field rename", "talvetro-rename"),
        _ => (capability.ToString(), ""),
    };

    /// <summary>What the tier lets an agent touch.</summary>
    public static string Scope(McpCapabilityId capability, McpTier tier) => (capability, tier) switch
    {
        (McpCapabilityId.Db, McpTier.Read) => "listing this workspace's connections, their schema, and pages of rows (db_list_connections, db_schema, db_page).",
        (McpCapabilityId.Db, McpTier.Write) => "inserting, updating and deleting single rows by primary key (db_insert, db_update, db_delete).",
        (McpCapabilityId.Rename, McpTier.Read) => "planning the rename of non-public _underscore fields without changing files (rename_fields_plan).",
        (McpCapabilityId.Rename, McpTier.Write) => "renaming those fields across the workspace's projects and rebuilding to verify (rename_fields_apply).",
        _ => "",
    };

    /// <summary>The line shown before the user grants the tier.</summary>
    public static string Consequence(McpCapabilityId capability, McpTier tier) => tier == McpTier.Read
        ? $"Agents in this workspace can read through {Describe(capability).Name}; nothing is changed."
        : $"Agents in this workspace can change data through {Describe(capability).Name} without asking you first.";
}
