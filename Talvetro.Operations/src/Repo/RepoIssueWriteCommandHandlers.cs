namespace Talvetro.Operations.Repo;

using Talvetro.Cqrs;
using Talvetro.Services;


/// <summary>
/// The repo issue writes: create, edit, and open/close. Each runs against the ACTIVE panel's
/// forge, which the command's `Provider` must match.
///
/// Titles are checked and trimmed BEFORE the forge call, so a validation failure never costs a
/// round trip.
/// </summary>
public sealed class CreateRepoIssueCommandHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore)
    : ICommandHandler<CreateRepoIssueCommand, RepoIssueWriteResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;

  /// <summary>
  /// Returns the shared runner's task directly; the title check answers synchronously.
  /// </summary>
  public Task<RepoIssueWriteResult> HandleAsync(CreateRepoIssueCommand command, CancellationToken ct = default) {
    // An empty title is the one rule that rejects before the forge is asked rather than after.
    if (string.IsNullOrWhiteSpace(command.Title)) {
      return Task.FromResult(RepoIssueWriteResult.Failed(RepoWriteFailureKind.Invalid));
    }

    // The title is trimmed and a null body sent as empty text; the shared runner checks provider,
    // owner, repo and connection.
    return RepoIssueWrites.RunAsync(this.gitea, this.giteaStore, command.Provider, command.Owner, command.Repo,
      (client, connection) => client.CreateIssueAsync(
        connection.ServerUrl, connection.Token, command.Owner!, command.Repo!,
        command.Title!.Trim(), command.Body ?? "", ct),
      ct);
  }
}

public sealed class UpdateRepoIssueCommandHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore)
    : ICommandHandler<UpdateRepoIssueCommand, RepoIssueWriteResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;

  public Task<RepoIssueWriteResult> HandleAsync(UpdateRepoIssueCommand command, CancellationToken ct = default) {
    // The edit keeps the same rule as create: a blank title is refused before any forge call.
    if (string.IsNullOrWhiteSpace(command.Title)) {
      return Task.FromResult(RepoIssueWriteResult.Failed(RepoWriteFailureKind.Invalid));
    }

    return RepoIssueWrites.RunAsync(this.gitea, this.giteaStore, command.Provider, command.Owner, command.Repo,
      (client, connection) => client.UpdateIssueAsync(
        connection.ServerUrl, connection.Token, command.Owner!, command.Repo!,
        (int)command.Number, command.Title!.Trim(), command.Body ?? "", state: null, ct),
      ct);
  }
}

public sealed class SetRepoIssueStateCommandHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore)
    : ICommandHandler<SetRepoIssueStateCommand, RepoIssueWriteResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;

  public Task<RepoIssueWriteResult> HandleAsync(SetRepoIssueStateCommand command, CancellationToken ct = default) {
    // The forge takes exactly "open" or "closed"; anything else is open.
    var wanted = string.Equals(command.State, "closed", StringComparison.OrdinalIgnoreCase) ? "closed" : "open";

    return RepoIssueWrites.RunAsync(this.gitea, this.giteaStore, command.Provider, command.Owner, command.Repo,
      (client, connection) => client.UpdateIssueAsync(
        connection.ServerUrl, connection.Token, command.Owner!, command.Repo!,
        (int)command.Number, null, null, wanted, ct),
      ct);
  }
}
