using System.Text.RegularExpressions;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

/// <summary>
/// Pure support logic for the secrets operations (workspace → project resolution, add-id,
/// bulk normalization) so it is unit-testable without the IPC/command surface.
/// </summary>
internal static partial class DotnetSecrets
{
    /// <summary>Resolves the discovered project for a given path, or <c>null</c> when it is not in the workspace.</summary>
    internal static async Task<DotnetProject?> ResolveProjectAsync(DotnetWorkspaceReader workspaces, string folder, string projectPath, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(projectPath)) return null;
        // Passing null as the preferred solution still lets the remembered preference apply.
        var readModel = await workspaces.ReadAsync(folder, null, ct).ConfigureAwait(false);
        return Match(readModel, projectPath);
    }

    /// <summary>Pure matching of the discovered projects against an absolute project path.</summary>
    internal static DotnetProject? Match(DotnetWorkspace workspace, string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return null;
        // Comparison is ordinal and exact, so the caller must pass the same absolute path form the
        // workspace reports; case or slash differences do not match.
        return workspace.Projects.FirstOrDefault(p =>
            string.Equals(p.Path, projectPath, StringComparison.Ordinal));
    }

    /// <summary>Forward-slash path of <paramref name="projectPath"/> relative to <paramref name="folder"/>. Null when not under the folder.</summary>
    internal static string? RelativeToWorkspace(string folder, string projectPath)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(projectPath)) return null;
        // Both sides are made absolute first so relative inputs compare against the same base.
        var relative = Path.GetRelativePath(Path.GetFullPath(folder), Path.GetFullPath(projectPath));
        // A rooted result means another drive or root; a ".." segment means outside the folder.
        // Either yields null.
        if (Path.IsPathRooted(relative) || relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Contains(".."))
            return null;
        return relative.Replace(Path.DirectorySeparatorChar, '/');
    }

    /// <summary>
    /// Normalizes a bulk-set payload into ordered rows: trimmed keys, later duplicate keys
    /// overriding earlier ones, first-seen order kept. Values are verbatim. A non-empty value
    /// with a blank key is rejected.
    /// </summary>
    internal static (IReadOnlyList<UserSecret> Rows, string? Error) Normalize(IReadOnlyList<UserSecret>? rows)
    {
        // A null payload means an empty set, not an error.
        if (rows is null) return (Array.Empty<UserSecret>(), null);

        var byKey = new Dictionary<string, string>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var row in rows)
        {
            // Only keys are trimmed; "  A " and "A" collapse to one entry.
            var key = (row.Key ?? string.Empty).Trim();
            var value = row.Value ?? string.Empty;
            if (key.Length == 0)
            {
                if (value.Length > 0) return (Array.Empty<UserSecret>(), "A secret needs a key.");
                continue; // a blank row (empty key, empty value) is ignored
            }
            // Order records first sight only, while the value is overwritten: [A=1, B=2, A=3]
            // becomes [A=3, B=2].
            if (!byKey.ContainsKey(key)) order.Add(key);
            byKey[key] = value;
        }
        return (order.Select(k => new UserSecret(k, byKey[k])).ToArray(), null);
    }

    [GeneratedRegex("<UserSecretsId\\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex ExistingIdPattern();

    [GeneratedRegex(@"<PropertyGroup(\s[^>]*)?>", RegexOptions.IgnoreCase)]
    private static partial Regex PropertyGroupPattern();

    /// <summary>
    /// Inserts <c>&lt;UserSecretsId&gt;{id}&lt;/UserSecretsId&gt;</c> into <paramref name="projectXml"/>'s first
    /// <c>PropertyGroup</c>. Null when the id is malformed or there is no <c>PropertyGroup</c> to add to.
    /// Plain text insertion keeps the rest of the document byte-for-byte.
    /// </summary>
    internal static string? InsertUserSecretsId(string projectXml, string id)
    {
        if (string.IsNullOrWhiteSpace(projectXml) || !UserSecretsIdRules.IsWellFormed(id)) return null;
        // Any existing UserSecretsId element leaves the text unchanged, so repeat calls are
        // idempotent.
        if (ExistingIdPattern().IsMatch(projectXml)) return projectXml;

        var group = PropertyGroupPattern().Match(projectXml);
        if (!group.Success) return null;
        // Inserts right after the first PropertyGroup's opening tag.
        var insertAt = group.Index + group.Length;

        // Matches the document's line endings: any CRLF present means CRLF is used.
        var newline = projectXml.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        // Copies the indent of the line after the opening tag, or four spaces when the next
        // content sits on the same line.
        var indent = IndentAfter(projectXml, insertAt) ?? "    ";
        var tag = $"{newline}{indent}<UserSecretsId>{id}</UserSecretsId>";
        return projectXml[..insertAt] + tag + projectXml[insertAt..];
    }

    /// <summary>The whitespace run after the line breaks starting at <paramref name="from"/>, or null when a non-whitespace character comes first.</summary>
    private static string? IndentAfter(string text, int from)
    {
        var i = from;
        while (i < text.Length && text[i] is '\r' or '\n') i++;
        var start = i;
        while (i < text.Length && text[i] is ' ' or '\t') i++;
        return i > start ? text[start..i] : null;
    }
}
