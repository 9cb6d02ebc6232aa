using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace Talvetro.Services;

/// <summary>Optional, cached lookup of MSBuild. Probe once, reuse the answer, swallow failure.</summary>
public sealed class MsBuildLocator : IMsBuildLocator
{
    // Upper bound on the probe's captured output.
    private const int MaxProbeOutputChars = 32_768;
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger<MsBuildLocator> logger;

    // ExecutionAndPublication: the probe runs at most once, and across several concurrent callers.
    private readonly Lazy<Task<string?>> resolved;

    public MsBuildLocator(ILogger<MsBuildLocator> logger)
    {
        this.logger = logger;
        // The factory passes CancellationToken.None because the single cached probe is shared by
        // every caller; one caller's cancellation must not fault the answer for all the others.
        resolved = new Lazy<Task<string?>>(() => ProbeAsync(CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// The ct argument is not used: every call returns the same cached task, so a caller cannot
    /// cancel the probe, and a completed probe is never repeated.
    /// </summary>
    public Task<string?> FindAsync(CancellationToken ct = default) => resolved.Value;

    private async Task<string?> ProbeAsync(CancellationToken ct)
    {
        try
        {
            // On Windows a vswhere miss falls back to PATH; on other hosts PATH is the only
            // source.
            var found = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? (await FindOnWindowsAsync(ct).ConfigureAwait(false)) ?? OnPath()
                : OnPath();

            if (found is null)
            {
                logger.LogDebug("No MSBuild found on this host; .NET Framework actions will be refused.");
            }
            else
            {
                logger.LogInformation("MSBuild resolved to {Path}", found);
            }

            return found;
        }
        // A probe that throws must read as "no MSBuild", not a crash: this result is a hint, not a proof.
        catch (Exception ex)
        {
            // Debug level, since a host without MSBuild is an expected state rather than an error.
            logger.LogDebug(ex, "MSBuild probe failed; treating this host as having none.");
            return null;
        }
    }

    /// <summary>vswhere, which ships with Visual Studio and build-tools installs.
    /// Not placed on PATH by default.</summary>
    private async Task<string?> FindOnWindowsAsync(CancellationToken ct)
    {
        // vswhere is a 32-bit tool, so it lives under Program Files (x86), whatever the process bitness.
        var vswhere = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "Microsoft Visual Studio",
            "Installer",
            "vswhere.exe");

        if (!File.Exists(vswhere))
        {
            return null;
        }

        // Output and run time are both bounded so a misbehaving vswhere cannot hang or flood the
        // probe.
        var result = await ProcessRunner.RunBoundedAsync(
            vswhere,
            Path.GetDirectoryName(vswhere)!,
            ProbeTimeout,
            MaxProbeOutputChars,
            ct,
            "-latest", "-prerelease", "-products", "*",
            "-requires", "Microsoft.Component.MSBuild",
            "-find", @"MSBuild\**\Bin\MSBuild.exe").ConfigureAwait(false);

        // A nonzero exit is treated as "not found" rather than as a fault, consistent with the
        // probe being a hint.
        if (result.ExitCode != 0)
        {
            logger.LogDebug("vswhere exited {Exit}: {Err}", result.ExitCode, result.StdErr);
            return null;
        }

        // vswhere prints one path per matching instance — take the first that resolves.
        foreach (var line in result.StdOut.Split('\n'))
        {
            // Trim already removes a trailing CR; the extra TrimEnd keeps CRLF output safe if the
            // trimming changes.
            var candidate = line.Trim().TrimEnd('\r');
            // A listed path is accepted only if the file exists now, so a stale install entry is
            // skipped.
            if (candidate.Length > 0 && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>Plain PATH search for an msbuild on the current host, or for the given names.</summary>
    internal static string? OnPath(string[]? only = null)
    {
        var path = Environment.GetEnvironmentVariable("PATH");

        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Windows executables may be .exe or a script; elsewhere it is a bare name.
        string[] names = only ?? (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? new[] { "msbuild.exe", "msbuild.bat", "msbuild.cmd" }
            : new[] { "msbuild" });

        foreach (var dir in path.Split(Path.PathSeparator))
        {
            // Empty PATH segments such as "a;;b" are skipped rather than resolved against the
            // working directory.
            if (string.IsNullOrWhiteSpace(dir))
            {
                continue;
            }

            foreach (var name in names)
            {
                string candidate;
                try
                {
                    candidate = Path.Combine(dir, name);
                }
                catch (ArgumentException)
                {
                    // break, not continue: the same directory would fail Path.Combine for every
                    // remaining name.
                    break; // a malformed PATH entry — skip the directory
                }

                // The first hit wins, so PATH order, and within a directory the name order,
                // decides the result.
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        return null;
    }
}
