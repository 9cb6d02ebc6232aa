namespace Talvetro.Services;

/// <summary>Turns a command name into the file a PTY can spawn directly.</summary>
internal static class ExecutableResolver
{
    /// <summary>
    /// A path (anything with a separator) is returned as given. A bare name is looked up on PATH;
    /// on Windows the PATHEXT extensions are tried too (a bare <c>pi</c> is often <c>pi.cmd</c>).
    /// A name found nowhere comes back unchanged, so the spawn reports it.
    /// </summary>
    public static string Resolve(string command)
    {
        if (command.Contains('/') || command.Contains('\\')) return command;

        string[] names = OperatingSystem.IsWindows() && !Path.HasExtension(command)
            ? [.. (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(ext => command + ext.ToLowerInvariant())]
            : [command];

        // The same PATH walk as msbuild's: empty and malformed entries are skipped.
        return MsBuildLocator.OnPath(names) ?? command;
    }
}
