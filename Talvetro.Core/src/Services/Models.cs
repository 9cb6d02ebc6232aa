/*
 * Holds the shared enums for session kind and activity and for MCP capability and tier, plus the
 * record that reports update status and progress.
 */
namespace Talvetro.Services
{
    public enum UpdateStatus { Idle, Checking, UpToDate, Available, Downloading, Verifying, Ready, Failed }
    public enum SessionKind { Agent, Command }
    public enum SessionActivity { Idle, Working }
    public enum McpCapabilityId { Db, Rename }
    public enum McpTier { Read, Write }

    public sealed record UpdateState(
        UpdateStatus Status, string CurrentVersion, string? LatestVersion, int ProgressPercent, string? Error,
        DateTimeOffset? LastChecked, string Rid);
}
