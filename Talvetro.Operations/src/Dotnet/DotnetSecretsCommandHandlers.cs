/*
 * Backs a per-project user-secrets editor with four handlers: one reports whether this host has a
 * store, one builds a read-once snapshot of the workspace's projects with the picked project's
 * entries, one replaces a project's stored entries, and one gives a project an id by editing its
 * project file. The snapshot, save and init handlers each check IsSupported before anything else.
 * They then match the requested project path against a fresh read of the workspace, so a path left
 * over from an earlier snapshot is checked again. Expected I/O, access and JSON failures come back
 * as failed results carrying a message rather than as exceptions.
 */
namespace Talvetro.Operations.Dotnet;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Talvetro.Cqrs;
using Talvetro.Services;

/// <summary>
/// Whether this host has somewhere to write user secrets. See
/// <see cref="IUserSecretsStore.IsSupported"/>.
/// </summary>
public sealed class IsUserSecretsSupportedQueryHandler : IQueryHandler<IsUserSecretsSupportedQuery, bool>
{
    private readonly IUserSecretsStore secrets;

    public IsUserSecretsSupportedQueryHandler(IUserSecretsStore secrets) => this.secrets = secrets;

    /// <summary>
    /// Answers from the store's flag alone, with no workspace or file access, as an already
    /// completed task.
    /// </summary>
    public Task<bool> HandleAsync(IsUserSecretsSupportedQuery query, CancellationToken ct = default) =>
        Task.FromResult(this.secrets.IsSupported);
}

/// <summary>The Secrets editor's snapshot — both the workspace's project list and the picked project's store, read once.</summary>
public sealed class GetDotnetSecretsQueryHandler : IQueryHandler<GetDotnetSecretsQuery, DotnetSecretsView>
{
    private readonly DotnetWorkspaceReader workspaces;
    private readonly IUserSecretsStore secrets;

    public GetDotnetSecretsQueryHandler(DotnetWorkspaceReader workspaces, IUserSecretsStore secrets)
    {
        this.workspaces = workspaces;
        this.secrets = secrets;
    }

    /// <summary>
    /// Steps run in a fixed order: support check, workspace read, project match, entry counts for
    /// the list, then the picked project's entries. Any step that fails returns early with a view
    /// built only from what was gathered so far.
    /// </summary>
    public async Task<DotnetSecretsView> HandleAsync(GetDotnetSecretsQuery query, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(query);

        // Returns before the workspace is read, so an unsupported host never touches the disk.
        if (!this.secrets.IsSupported)
        {
            return DotnetSecretsView.Unsupported;
        }

        var workspace = await this.workspaces.ReadAsync(query.Folder, ct: ct).ConfigureAwait(false);
        // Null means the path sent by the caller matches no project in the current workspace read.
        var chosen = DotnetSecrets.Match(workspace, query.ProjectPath);
        if (chosen is null)
        {
            return DotnetSecretsView.Failed("That project is not part of this workspace any more.");
        }

        // CountFor reads the store of each project that has an id, so the chosen project's store
        // is read once here and once more below.
        var projects = workspace.Projects.Select(p => new DotnetSecretsProject(
            p.Path, p.Name, p.Kind, p.UserSecretsId is not null, this.CountFor(p.UserSecretsId))).ToArray();
        var relative = DotnetSecrets.RelativeToWorkspace(query.Folder, chosen.Path);
        // A project without an id still gives a successful view with the project list; the second
        // flag is false and the entry list is empty because there is no store to read.
        if (chosen.UserSecretsId is null)
        {
            return new DotnetSecretsView(true, false, Array.Empty<UserSecret>(), projects, relative);
        }

        try
        {
            // Any of the three caught exception kinds turns the whole snapshot into a failure, but
            // the project list built above is kept.
            var entries = this.secrets.Read(chosen.UserSecretsId);
            return new DotnetSecretsView(true, true, entries, projects, relative);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Describe may return an empty string, in which case the detail starts with a line
            // break followed by the exception message.
            var detail = this.Describe(chosen.UserSecretsId) + "\n" + ex.Message;
            // The with-expression copies the failed view and sets Projects on the copy, so the
            // project list is still returned alongside the error.
            return DotnetSecretsView.Failed("Couldn't read the store", detail) with { Projects = projects };
        }
    }

    /// <summary>
    /// Returns null both for a project without an id and for a store that cannot be read, so one
    /// unreadable store leaves that project's count empty without failing the whole snapshot.
    /// </summary>
    private int? CountFor(string? userSecretsId)
    {
        if (userSecretsId is null)
        {
            return null;
        }

        try
        {
            return this.secrets.Read(userSecretsId).Count;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Used only to add the store location to an error message; any failure to describe it yields
    /// an empty string so the original error still gets reported.
    /// </summary>
    private string Describe(string userSecretsId)
    {
        try
        {
            return this.secrets.DescribePath(userSecretsId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return string.Empty;
        }
    }
}

/// <summary>Replaces the picked project's user-secrets store with the given entries.</summary>
public sealed class SaveDotnetSecretsCommandHandler : ICommandHandler<SaveDotnetSecretsCommand, DotnetSecretsWriteResult>
{
    private readonly DotnetWorkspaceReader workspaces;
    private readonly IUserSecretsStore secrets;

    public SaveDotnetSecretsCommandHandler(DotnetWorkspaceReader workspaces, IUserSecretsStore secrets)
    {
        this.workspaces = workspaces;
        this.secrets = secrets;
    }

    /// <summary>
    /// Validation happens in order (support, project match, id present, entries normalized), and
    /// the store is written only after all of these pass.
    /// </summary>
    public async Task<DotnetSecretsWriteResult> HandleAsync(SaveDotnetSecretsCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (!this.secrets.IsSupported)
        {
            return DotnetSecretsWriteResult.Failed("User secrets can only be edited in the desktop app.");
        }

        var project = await DotnetSecrets.ResolveProjectAsync(this.workspaces, command.Folder, command.ProjectPath, ct).ConfigureAwait(false);
        if (project is null)
        {
            return DotnetSecretsWriteResult.Failed("That project is not part of this workspace any more.");
        }

        // Save never creates an id; the init command is the path that adds one to the project
        // file.
        if (project.UserSecretsId is null)
        {
            return DotnetSecretsWriteResult.Failed("This project has no user-secrets id yet.");
        }

        // Normalize either returns cleaned entries or an error message; a non-null error stops the
        // save before the store is touched.
        var (entries, error) = DotnetSecrets.Normalize(command.Entries);
        if (error is not null)
        {
            return DotnetSecretsWriteResult.Failed(error);
        }

        try
        {
            // Only I/O and access failures are caught here; other exceptions from Write propagate
            // to the caller.
            this.secrets.Write(project.UserSecretsId, entries);
            return DotnetSecretsWriteResult.Succeeded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DotnetSecretsWriteResult.Failed("Could not save this project's secrets: " + ex.Message);
        }
    }
}

/// <summary>
/// Assigns the picked project a <c>UserSecretsId</c> by inserting a <c>&lt;UserSecretsId&gt;</c> element
/// into its project file.
/// </summary>
public sealed class InitDotnetSecretsCommandHandler : ICommandHandler<InitDotnetSecretsCommand, DotnetSecretsWriteResult>
{
    private readonly DotnetWorkspaceReader workspaces;
    private readonly IUserSecretsStore secrets;
    private readonly IWorkspaceFiles files;

    public InitDotnetSecretsCommandHandler(DotnetWorkspaceReader workspaces, IUserSecretsStore secrets, IWorkspaceFiles files)
    {
        this.workspaces = workspaces;
        this.secrets = secrets;
        this.files = files;
    }

    /// <summary>
    /// Adds an id only when the project lacks one, editing the project file text through
    /// IWorkspaceFiles rather than touching the secrets store.
    /// </summary>
    public async Task<DotnetSecretsWriteResult> HandleAsync(InitDotnetSecretsCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        if (!this.secrets.IsSupported)
        {
            return DotnetSecretsWriteResult.Failed("User secrets can only be set up in the desktop app.");
        }

        var project = await DotnetSecrets.ResolveProjectAsync(this.workspaces, command.Folder, command.ProjectPath, ct).ConfigureAwait(false);
        if (project is null)
        {
            return DotnetSecretsWriteResult.Failed("That project is not part of this workspace any more.");
        }

        // A project that already has an id reports success without reading or writing its file, so
        // repeating the command changes nothing.
        if (project.UserSecretsId is not null)
        {
            return DotnetSecretsWriteResult.Succeeded;
        }

        // The file is addressed by a path relative to the workspace folder; a null result means
        // the project path does not lie under it.
        var relative = DotnetSecrets.RelativeToWorkspace(command.Folder, project.Path);
        if (relative is null)
        {
            return DotnetSecretsWriteResult.Failed("That project file is outside this workspace.");
        }

        try
        {
            var source = this.files.ReadText(command.Folder, relative);
            // Guid.ToString() with no format gives the 36-character hyphenated form.
            var id = Guid.NewGuid().ToString();
            var updated = DotnetSecrets.InsertUserSecretsId(source, id);
            // Null means the text has no place for the element, and the file is left exactly as it
            // was.
            if (updated is null)
            {
                return DotnetSecretsWriteResult.Failed("Could not find a <PropertyGroup> to add the id to — add <UserSecretsId> by hand.");
            }

            // The file is written only after the insertion succeeds, so a failed insert never
            // leaves a half-edited project file.
            this.files.WriteFile(command.Folder, relative, updated);
            return DotnetSecretsWriteResult.Succeeded;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return DotnetSecretsWriteResult.Failed("Could not update the project file: " + ex.Message);
        }
    }
}
