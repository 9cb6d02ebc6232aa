namespace Talvetro.Services;

/// <summary>
/// Seed data for the demo stores: the agents, the synthetic folder tree under <see cref="Root"/>
/// and the recent folders. The workspaces named here are the ones <see cref="DemoTrees"/> and
/// <see cref="DemoDotnetService"/> give content to.
/// </summary>
internal static class DemoData
{
    /// <summary>The demo workspace root; every agent browses from here.</summary>
    public const string Root = "/workspace";

    /// <summary>A folder of the synthetic tree. Children is mutable so CreateFolder can add to it.</summary>
    public sealed class FsDir
    {
        public Dictionary<string, FsDir> Children { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>At least one agent, exactly one of them the default.</summary>
    public static IReadOnlyList<AgentDefinition> Agents { get; } =
    [
        new("pi", "pi", "pi", Root, IsDefault: true, Builtin: true, DarkOnly: false),
        new("shell", "Shell", "bash", Root, IsDefault: false, Builtin: false, DarkOnly: false),
    ];

    /// <summary>
    /// Root path → tree: the folders of the <see cref="DemoTrees"/> workspaces. Shared by every
    /// DemoFolderService, so a folder created once shows from then on. design-docs is absent on
    /// purpose: the recents list it as missing.
    /// </summary>
    public static IReadOnlyList<(string Path, FsDir Node)> FsRoots { get; } =
    [
        (Root, Dir(
            ("atlas-api", Dir(("src", Dir(("middleware", Dir()), ("routes", Dir()), ("lib", Dir()))),
                              ("test", Dir()), ("migrations", Dir()), (".claude", Dir()))),
            ("flux-web", Dir(("app", Dir(("routes", Dir()), ("styles", Dir()))), ("components", Dir()), ("lib", Dir()))),
            ("infra", Dir(("terraform", Dir(("modules", Dir()), ("envs", Dir()))), ("k8s", Dir()), ("scripts", Dir()))),
            ("clients", Dir(("acme-store", Dir(("src", Dir()), ("lib", Dir()))),
                            ("acme-admin", Dir(("app", Dir()), ("components", Dir()), ("lib", Dir()))),
                            ("notes", Dir()))))),
    ];

    /// <summary>The recent folders, newest first, with times relative to <paramref name="now"/>.</summary>
    public static IReadOnlyList<RecentFolder> Recents(DateTimeOffset now) =>
    [
        new(Root + "/atlas-api", now.AddMinutes(-5), "pi", true),
        new(Root + "/flux-web", now.AddHours(-2), "pi", true),
        new(Root + "/infra", now.AddDays(-1), "shell", true),
        new(Root + "/clients", now.AddDays(-3), "pi", true),
        new(Root + "/design-docs", now.AddDays(-12), null, false),
    ];

    private static FsDir Dir(params (string Name, FsDir Node)[] children)
    {
        var dir = new FsDir();
        foreach (var (name, node) in children) dir.Children[name] = node;
        return dir;
    }
}
