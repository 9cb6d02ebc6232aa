using System.Text.Json;
using System.Text.Json.Nodes;

namespace Talvetro.Services;

/// <summary>The per-user user-secrets store, on every platform we ship on.</summary>
/// <remarks>
/// Direct file access makes <see cref="Write"/> atomic.
/// </remarks>
public sealed class UserSecretsStore : IUserSecretsStore
{
    private readonly string root;

    public UserSecretsStore(bool isSupported, string? rootOverride = null)
    {
        IsSupported = isSupported;
        // A blank override falls back to the default root; a given one is made absolute so IsUnder
        // compares like with like.
        root = rootOverride is { Length: > 0 } ? Path.GetFullPath(rootOverride) : DefaultRoot();
    }

    public bool IsSupported { get; }

    /// <summary>Where the .NET user-secrets infrastructure puts them on this platform.</summary>
    internal static string DefaultRoot()
    {
        if (OperatingSystem.IsWindows())
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "UserSecrets");
        }

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".microsoft", "usersecrets");
    }

    public IReadOnlyList<UserSecret> Read(string userSecretsId)
    {
        var path = Resolve(userSecretsId);

        if (!File.Exists(path))
        {
            // A missing file and a blank file both read as an empty list, never as an error.
            return Array.Empty<UserSecret>(); // a connection that simply has no secrets yet
        }

        var raw = File.ReadAllText(path);
        return string.IsNullOrWhiteSpace(raw) ? Array.Empty<UserSecret>() : Flatten(raw);
    }

    /// <summary>For the panel to show. <see cref="Read"/> resolves, and checks it, itself.</summary>
    public string DescribePath(string userSecretsId) => Resolve(userSecretsId);

    public void Write(string userSecretsId, IReadOnlyList<UserSecret> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var path = Resolve(userSecretsId);
        // The containing per-id folder may not exist yet on a first write.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        var json = Serialize(entries);

        // Stage then swap, so a reader never observes half a file. The runner may be reading this one.
        var temp = path + ".tmp";
        // The temp file sits beside the target so the swap stays on one volume, where a rename is
        // atomic.
        // Any leftover temp file is removed so the new one is created with the owner-only mode.
        File.Delete(temp);
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }

        using (var writer = new StreamWriter(temp, options))
        {
            writer.Write(json);
        }

        // The mode is tightened before the swap, so the secrets are never visible at the final
        // path with looser permissions.
        HardenPermissions(temp);

        if (File.Exists(path))
        {
            // Replace keeps the destination's creation time; needs no backup.
            File.Replace(temp, path, destinationBackupFileName: null);
        }
        else
        {
            File.Move(temp, path);
        }

        // Applied again after the swap, because File.Replace may leave the destination with its
        // existing mode.
        HardenPermissions(path);
    }

    /// <summary>Resolves and containment-checks the secrets-file path for a user-secrets id.</summary>
    internal string Resolve(string userSecretsId)
    {
        if (!IsSupported)
        {
            throw new InvalidOperationException("User secrets can only be edited in the desktop app");
        }

        if (!UserSecretsIdRules.IsWellFormed(userSecretsId))
        {
            // Also the path-traversal guard — a bad id is refused before it becomes a path.
            throw new UnauthorizedAccessException("Not a valid user-secrets id");
        }

        // GetFullPath collapses any ".." before the containment check, so the check sees the real
        // target.
        var candidate = Path.GetFullPath(Path.Combine(root, userSecretsId, "secrets.json"));

        // Second guard, independent of the id rules: even a well-formed id must land under root.
        if (!IsUnder(candidate, root))
        {
            throw new UnauthorizedAccessException("Path escapes the user-secrets root");
        }

        return candidate;
    }

    private static bool IsUnder(string candidate, string parent)
    {
        var sep = Path.DirectorySeparatorChar;
        // The trailing separator stops a sibling like "UserSecrets2" from matching the root
        // "UserSecrets".
        var dir = parent.EndsWith(sep) ? parent : parent + sep;

        // Linux filesystems are usually case-sensitive; Windows and macOS usually are not.
        return candidate.StartsWith(dir, OperatingSystem.IsLinux()
            ? StringComparison.Ordinal
            : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Flattens the nested JSON ASP.NET Core writes into the flat key form it reads.</summary>
    internal static IReadOnlyList<UserSecret> Flatten(string json)
    {
        var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        var result = new List<UserSecret>();
        Walk(null, root, result);

        // Sorted case-insensitively for display; configuration keys compare that way too.
        return result.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static void Walk(string? prefix, JsonNode? node, List<UserSecret> into)
    {
        if (node is JsonObject obj)
        {
            foreach (var (name, child) in obj)
            {
                Walk(Join(prefix, name), child, into);
            }

            return;
        }

        if (node is JsonArray arr)
        {
            for (var i = 0; i < arr.Count; i++)
            {
                // Array items become index keys, e.g. {"A":["x","y"]} gives A:0=x and A:1=y.
                Walk(Join(prefix, i.ToString()), arr[i], into);
            }

            return;
        }

        // A bare top-level scalar has no key and is dropped.
        if (prefix is not null)
        {
            into.Add(new UserSecret(prefix, Scalar(node)));
        }
    }

    private static string Join(string? prefix, string name) => prefix is null ? name : prefix + ":" + name;

    private static string Scalar(JsonNode? node)
    {
        // A literal null is a value, not an absent one.
        if (node is null)
        {
            // So {"K":null} yields K with an empty value instead of vanishing.
            return string.Empty;
        }

        // Numbers / bools as JSON; only real strings lose their quotes.
        return node.GetValueKind() == JsonValueKind.String
            ? node.GetValue<string>()
            : node.ToJsonString();
    }

    /// <summary>Writes the flat keys out as a single JSON object, which ASP.NET Core reads as-is.</summary>
    internal static string Serialize(IReadOnlyList<UserSecret> entries)
    {
        var root = new JsonObject();

        foreach (var entry in entries)
        {
            // Blank keys are dropped; a duplicate key keeps the last value, since the indexer
            // overwrites.
            if (string.IsNullOrWhiteSpace(entry.Key))
            {
                continue;
            }

            // Keys stay flat, e.g. "A:B", which configuration reads the same as nested
            // {"A":{"B":..}}.
            root[entry.Key] = entry.Value ?? string.Empty;
        }

        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    private static void HardenPermissions(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return; // the file lives under %APPDATA%, which is already the per-user ACL
        }

        try
        {
            // Owner read/write only (0600), so other local users cannot read the secrets.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Best-effort: a read-only mount or exotic filesystem keeps its own mode.
        }
    }
}
