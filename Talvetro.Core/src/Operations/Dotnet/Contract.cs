using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Dotnet;

/// <summary>Reads the workspace's solution, projects and configurations.</summary>
public sealed record GetDotnetWorkspaceQuery(string Folder) : IRequest<DotnetWorkspace>;

/// <summary>Whether the folder holds a .NET solution or project.</summary>
public sealed record IsDotnetWorkspaceQuery(string Folder) : IRequest<bool>;

/// <summary>Returns the .NET dock's saved choices for a workspace.</summary>
public sealed record GetDotnetPrefsQuery(string Folder) : IRequest<DotnetPrefs>;

/// <summary>Saves the .NET dock's choices for a workspace.</summary>
public sealed record SetDotnetPrefsCommand(string Folder, DotnetPrefs Prefs);

/// <summary>Whether this machine has a user-secrets folder the app may edit.</summary>
public sealed record IsUserSecretsSupportedQuery : IRequest<bool>;

/// <summary>Reads one project's user secrets, with the workspace's projects for the picker.</summary>
public sealed record GetDotnetSecretsQuery(string Folder, string ProjectPath) : IRequest<DotnetSecretsView>;

/// <summary>Replaces one project's user secrets.</summary>
public sealed record SaveDotnetSecretsCommand(string Folder, string ProjectPath, IReadOnlyList<UserSecret>? Entries)
    : IRequest<DotnetSecretsWriteResult>;

/// <summary>Adds a <c>UserSecretsId</c> to a project file.</summary>
public sealed record InitDotnetSecretsCommand(string Folder, string ProjectPath) : IRequest<DotnetSecretsWriteResult>;

/// <summary>Runs a dotnet action in a command session.</summary>
public sealed record RunDotnetActionCommand(
    string Folder, DotnetAction Action, string? Configuration, string? RunProjectPath, string? BuildProjectPath,
    string? Cwd, string? SolutionPath, string? RunArgs) : IRequest<DotnetRunResult>;

/// <summary>The command session a dotnet action started, or why it could not start.</summary>
public sealed record DotnetRunResult(string? SessionId, string? Error = null)
{
    public bool Ok => Error is null;

    public static DotnetRunResult Failed(string error) => new(null, error);
}

/// <summary>One project as the secrets editor lists it; <c>Count</c> is null when its store can't be read.</summary>
public sealed record DotnetSecretsProject(string Path, string Name, DotnetProjectKind Kind, bool HasId, int? Count);

/// <summary>A project's user secrets, or why they can't be shown.</summary>
public sealed record DotnetSecretsView(
    bool Supported, bool HasId, IReadOnlyList<UserSecret> Entries, IReadOnlyList<DotnetSecretsProject> Projects,
    string? ProjectRelPath, string? Error = null, string? ErrorDetail = null)
{
    public static DotnetSecretsView Unsupported { get; } = new(false, false, [], [], null);

    public static DotnetSecretsView Failed(string error, string? detail = null) => new(true, false, [], [], null, error, detail);
}

public sealed record DotnetSecretsWriteResult(bool Ok, string? Error = null)
{
    public static DotnetSecretsWriteResult Succeeded { get; } = new(true);

    public static DotnetSecretsWriteResult Failed(string error) => new(false, error);
}

/// <summary>Splits the run-arguments text into arguments, as a shell would for plain words and quotes.</summary>
public static class DotnetRunArgs
{
    /// <summary>Whitespace separates arguments; single or double quotes keep spaces inside one.</summary>
    public static IReadOnlyList<string> Split(string? text)
    {
        var args = new List<string>();
        var current = new System.Text.StringBuilder();
        var inArg = false;
        char quote = '\0';
        foreach (var c in text ?? "")
        {
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                else current.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                inArg = true;
            }
            else if (char.IsWhiteSpace(c))
            {
                if (inArg) args.Add(current.ToString());
                current.Clear();
                inArg = false;
            }
            else
            {
                current.Append(c);
                inArg = true;
            }
        }
        if (inArg) args.Add(current.ToString());
        return args;
    }
}
