using System;
using System.Collections.Generic;
using System.IO;

namespace Talvetro.Configuration;

/// <summary>
/// Property initializers supply every default, so a new instance is usable before any configuration
/// is applied.
/// </summary>
public sealed class TalvetroOptions
{
    /// <summary>
    /// Key under which these settings are looked up; renaming it changes which configuration
    /// entries apply.
    /// </summary>
    public const string SectionName = "Talvetro";

    /// <summary>
    /// Override persistence paths to avoid mutating user state in UI demo mode.
    /// </summary>
    public bool DemoMode { get; set; }

    public string ShellCommand { get; set; } = "pi";

    /// <summary>
    /// Empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    public string[] ShellArgs { get; set; } = Array.Empty<string>();

    public string ShellAgentExec { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the current user's home folder.
    /// </summary>
    public string WorkspaceRoot { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Evaluated once per instance, so the default follows the OS of the running process.
    /// </summary>
    public string StateDir { get; set; } = DefaultStateDir();

    /// <summary>
    /// 262144 = 256 × 1024, which is 256 KiB of scrollback.
    /// </summary>
    public int ScrollbackBytes { get; set; } = 262144;

    public bool WorktreesEnabled { get; set; } = true;

    /// <summary>Empty → default under user data.</summary>
    public string WorktreesDir { get; set; } = string.Empty;

    /// <summary>
    /// Milliseconds; 1000 is one second.
    /// </summary>
    public int ActivityIdleMs { get; set; } = 1000;

    public int ActivityRiseMs { get; set; } = 1000;

    /// <summary>
    /// Each instance gets its own dictionary. Keys compare case-sensitively, so "PATH" and "Path"
    /// are separate entries.
    /// </summary>
    public Dictionary<string, string> EnvironmentOverrides { get; set; } = new();

    /// <summary>
    /// When true, the preview subsystem is enabled. Default false so the
    /// preview surface stays off until the operator opts in.
    /// </summary>
    public bool PreviewEnabled { get; set; }

    /// <summary>
    /// When true, preview hosts only accept requests whose client IP is
    /// in the trusted-proxy list.
    /// </summary>
    public bool PreviewRequireTrustedIp { get; set; }

    /// <summary>
    /// Base preview host label. Each session also owns a slug host prefix
    /// on the same suffix.
    /// </summary>
    public string PreviewDomainSuffix { get; set; } = string.Empty;

    /// <summary>
    /// Optional Domain attribute value for the preview cookie. Empty (the
    /// default) means host-only cookies scoped to each slug host.
    /// </summary>
    public string PreviewCookieDomain { get; set; } = string.Empty;

    /// <summary>
    /// Public MCP endpoint URL. Empty → web fallback.
    /// </summary>
    public string McpPublicUrl { get; set; } = string.Empty;

    /// <summary>
    /// Public feed URL the desktop polls for new releases. Empty disables
    /// update checks at runtime.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = "https://releases.example/updates/stable.json";

    /// <summary>Absolute path to the <c>talvetro-db</c> helper. Empty → DbCli unavailable until configured.</summary>
    public string DbCliPath { get; set; } = string.Empty;

    /// <summary>Absolute path to the <c>talvetro-rename</c> helper. Empty → RenameCli unavailable until configured.</summary>
    public string RenameCliPath { get; set; } = string.Empty;

    /// <summary>Package registry host.</summary>
    public string UpdateRegistry { get; set; } = "registry.example";

    /// <summary>Package owner name.</summary>
    public string UpdatePackageOwner { get; set; } = "pkgowner";

    /// <summary>Package name (e.g. <c>talvetro-desktop</c>).</summary>
    public string UpdatePackageName { get; set; } = "talvetro-desktop";

    /// <summary>minisign public key (its .pub file or that file's base64 line) that update artifacts must be signed with; empty skips the signature check.</summary>
    public string UpdatePublicKey { get; set; } = string.Empty;

    /// <summary>
    /// On Windows this is a "talvetro" folder under local, non-roaming app data; elsewhere it is a
    /// hidden ".talvetro" folder in the home directory.
    /// </summary>
    private static string DefaultStateDir()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "talvetro");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".talvetro");
    }
}
