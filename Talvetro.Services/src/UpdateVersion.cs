namespace Talvetro.Services;

/// <summary>
/// Version ordering for the update pipeline.
///
/// <see cref="Version"/> alone rejects pre-release ("-beta.1") and
/// build-metadata ("+abc") suffixes, so everything after the first '+' or '-'
/// is discarded before parsing — a suffix never decides whether an update is
/// applied.
/// </summary>
public static class UpdateVersion
{
    /// <summary>
    /// If either side fails to parse the result is false, so a malformed version never triggers an
    /// update.
    /// </summary>
    public static bool IsNewer(string candidate, string current)
    {
        if (!TryParse(candidate, out var a) || !TryParse(current, out var b))
            return false;

        return a > b;
    }

    private static bool TryParse(string s, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(s)) return false;

        // For example, "v1.2.3-beta.1" becomes "1.2.3", so versions differing only in suffix
        // compare equal.
        var core = s.Trim().TrimStart('v', 'V').Split('+', '-')[0];
        var parts = core.Split('.');
        if (parts.Length is < 2 or > 4 || !parts.All(p => int.TryParse(p, out _))) return false;

        if (!Version.TryParse(core, out version!)) return false;
        version = new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
        return true;
    }
}
