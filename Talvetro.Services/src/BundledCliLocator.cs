namespace Talvetro.Services;

/// <summary>Resolves the small helper command-line tools bundled with the app.</summary>
internal static class BundledCliLocator
{
    /// <summary>
    /// An explicit configured path wins and is checked. Otherwise the tool's own folder under
    /// <c>tools</c> next to the app is tried, then the app folder itself.
    /// </summary>
    public static string Resolve(string name, string? configuredPath, string configSettingName)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // A configured path that is missing throws instead of falling back, so a typo is
            // reported instead of silently running a different copy.
            return File.Exists(configuredPath)
                ? configuredPath
                : throw new CliNotFoundException($"{configSettingName} points at '{configuredPath}', which does not exist.");
        }

        // Only Windows adds .exe; elsewhere the bundled binary has the bare name.
        var fileName = OperatingSystem.IsWindows() ? name + ".exe" : name;

        foreach (var candidate in Candidates(name, fileName))
        {
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        throw new CliNotFoundException(
            $"The '{name}' helper was not found next to the app. " +
            $"For a local dev run, set {configSettingName} to the built CLI.");
    }

    private static IEnumerable<string> Candidates(string name, string fileName)
    {
        var baseDir = AppContext.BaseDirectory;

        // Order matters: the per-tool folder under tools is preferred over a same-named file
        // directly in the app folder.
        yield return Path.Combine(baseDir, "tools", name, fileName);
        yield return Path.Combine(baseDir, fileName);
    }
}

internal sealed class CliNotFoundException : Exception
{
    public CliNotFoundException(string message) : base(message)
    {
    }
}
