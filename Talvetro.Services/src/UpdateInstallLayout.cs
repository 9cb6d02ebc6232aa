using System.Runtime.InteropServices;

namespace Talvetro.Services;

/// <summary>
/// Where an update lands depends on how the client was packaged, not just the OS:
/// the macOS build is a <c>.app</c> bundle, which is replaced as a whole, while
/// other builds replace the directory that holds the host executable.
/// </summary>
internal static class UpdateInstallLayout
{
    /// <summary>
    /// Suffix marking where the previous version was parked during a swap. Persists
    /// only if the helper is interrupted, so a later session sweeps leftovers via
    /// <see cref="FindStaleBackups"/>.
    /// </summary>
    public const string BackupSuffix = ".talvetro-old";

    /// <summary>Host executable name — the single source of truth.</summary>
    public static string HostFileName =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "Talvetro.Desktop.exe" : "Talvetro.Desktop";

    public static InstallLayout Detect(string baseDir, string stagedVersionDir)
    {
        // Normalizing drops a trailing separator, so a bundle path given as "X.app/" still passes
        // the ".app" check.
        baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDir));
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var app = FindAppBundle(baseDir);
            // Inside a bundle the whole bundle is swapped and relaunched through "open".
            if (app is not null)
            {
                var staged = Path.Combine(stagedVersionDir, "Talvetro.app");
                // Relaunch runs "open" with the bundle path as its argument.
                return new InstallLayout(app, staged, "open", app, IsMacApp: true);
            }
        }

        var host = Path.Combine(baseDir, HostFileName);
        // Outside a bundle the whole staged version directory replaces baseDir, and relaunch needs
        // no argument.
        return new InstallLayout(baseDir, stagedVersionDir, host, string.Empty, IsMacApp: false);
    }

    private static string? FindAppBundle(string baseDir)
    {
        // The executable sits inside the bundle, so walk upward from baseDir until a ".app"
        // directory or the filesystem root is reached.
        for (var dir = baseDir; !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir)!)
        {
            if (dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return dir;
            if (Path.GetDirectoryName(dir) == dir) break;   // reached a filesystem root
        }
        return null;
    }

    /// <summary>
    /// Sibling paths of <paramref name="installTarget"/> left behind by an
    /// interrupted swap (same name plus <see cref="BackupSuffix"/>), so a later
    /// session can remove them.
    /// </summary>
    public static IEnumerable<string> FindStaleBackups(string installTarget)
    {
        // Trimming first keeps a trailing separator from making the target its own parent.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(installTarget));
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            return [];
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(installTarget));
        // A prefix match also catches names with extra characters after the suffix. The comparison
        // is ordinal and case-sensitive.
        return Directory.EnumerateFileSystemEntries(parent)
            .Where(p => Path.GetFileName(p).StartsWith(name + BackupSuffix, StringComparison.Ordinal));
    }

    /// <summary>
    /// The script body that performs the swap after this process exits.
    /// Waits for the caller (<paramref name="pid"/>) to exit, then moves the
    /// staged payload into place, parking the previous version under
    /// <see cref="BackupSuffix"/> first so a failed swap can be rolled back instead
    /// of leaving a half-written install, and finally relaunches the app.
    /// </summary>
    public static (string Interpreter, string Extension, string Body) BuildApplyHelper(int pid, InstallLayout layout) =>
        RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? ("powershell", ".ps1", WindowsScript(pid, layout))
            : ("bash", ".sh", UnixScript(pid, layout));

    private static string UnixScript(int pid, InstallLayout layout)
    {
        // POSIX single-quoting turns each ' into '\'' (close, escaped quote, reopen), e.g. it's
        // becomes 'it'\''s'.
        static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";
        // The backgrounded subshell lets the script exit without waiting on the relaunched app.
        var relaunch = layout.IsMacApp
            ? "open " + Q(layout.RelaunchArg)
            : "chmod +x " + Q(layout.RelaunchExe) + " 2>/dev/null; (" + Q(layout.RelaunchExe) + " >/dev/null 2>&1 &)";
        // The wait gives up after 600 × 0.2 s = 120 s and proceeds anyway. Any old backup is
        // removed first, because mv onto an existing directory would nest the install inside it
        // instead of renaming it.
        return
            "#!/usr/bin/env bash\nset -u\n" +
            "# Wait for the running app (pid " + pid + ") to exit before touching its files.\n" +
            "for _ in $(seq 1 600); do kill -0 " + pid + " 2>/dev/null || break; sleep 0.2; done\n" +
            "rm -rf " + Q(layout.InstallTarget + BackupSuffix) + " 2>/dev/null\n" +
            "if mv " + Q(layout.InstallTarget) + " " + Q(layout.InstallTarget + BackupSuffix) + " 2>/dev/null; then\n" +
            "  if mv " + Q(layout.StagedPayload) + " " + Q(layout.InstallTarget) + " 2>/dev/null; then\n" +
            "    rm -rf " + Q(layout.InstallTarget + BackupSuffix) + " 2>/dev/null\n" +
            "  else\n" +
            "    # swap failed — roll the previous install back into place\n" +
            "    rm -rf " + Q(layout.InstallTarget) + " 2>/dev/null\n" +
            "    mv " + Q(layout.InstallTarget + BackupSuffix) + " " + Q(layout.InstallTarget) + " 2>/dev/null\n" +
            "  fi\nfi\n" +
            relaunch;
    }

    private static string WindowsScript(int pid, InstallLayout layout)
    {
        // PowerShell single-quoted strings escape ' by doubling it.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'";
        // Under SilentlyContinue the first Move-Item fails quietly, so Test-Path on the backup is
        // what proves the old install was parked. The staged move uses -ErrorAction Stop so its
        // failure reaches the rollback catch.
        return
            "$ErrorActionPreference = 'SilentlyContinue'\n" +
            "# Wait for the running app (pid " + pid + ") to exit before touching its files.\n" +
            "try { Wait-Process -Id " + pid + " -Timeout 120 } catch { }\n" +
            "for ($i = 0; $i -lt 600; $i++) { if (-not (Get-Process -Id " + pid + ")) { break }; Start-Sleep -Milliseconds 200 }\n" +
            "Remove-Item -LiteralPath " + Q(layout.InstallTarget + BackupSuffix) + " -Recurse -Force\n" +
            "Move-Item -LiteralPath " + Q(layout.InstallTarget) + " -Destination " + Q(layout.InstallTarget + BackupSuffix) + " -Force\n" +
            "if (Test-Path -LiteralPath " + Q(layout.InstallTarget + BackupSuffix) + ") {\n" +
            "  try {\n" +
            "    Move-Item -LiteralPath " + Q(layout.StagedPayload) + " -Destination " + Q(layout.InstallTarget) + " -Force -ErrorAction Stop\n" +
            "    Remove-Item -LiteralPath " + Q(layout.InstallTarget + BackupSuffix) + " -Recurse -Force\n" +
            "  } catch {\n" +
            "    Remove-Item -LiteralPath " + Q(layout.InstallTarget) + " -Recurse -Force\n" +
            "    Move-Item -LiteralPath " + Q(layout.InstallTarget + BackupSuffix) + " -Destination " + Q(layout.InstallTarget) + " -Force\n" +
            "  }\n}\n" +
            "Start-Process -FilePath " + Q(layout.RelaunchExe);
    }
}
