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
    /// Root path → tree. Shared by every DemoFolderService, so a folder created in one demo session
    /// shows in the next. design-docs is absent on purpose: the recents list it as missing.
    /// </summary>
    public static IReadOnlyList<(string Path, FsDir Node)> FsRoots { get; } =
    [
        (Root, Dir(
            ("atlas-api", Dir(("src", Dir(("Atlas.Api", Dir()), ("Atlas.Worker", Dir()), ("Atlas.Domain", Dir()), ("Atlas.Infrastructure", Dir()))),
                              ("tests", Dir(("Atlas.Api.Tests", Dir()))))),
            ("flux-web", Dir(("src", Dir(("components", Dir()), ("pages", Dir()))), ("public", Dir()))),
            ("infra", Dir(("terraform", Dir()), ("k8s", Dir()))),
            ("clients", Dir(("acme-store", Dir()), ("acme-admin", Dir()))),
            (".cache", Dir()))),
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
