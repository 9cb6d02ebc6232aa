namespace Talvetro.Operations.Repo;

using System.Net.Http;
using Talvetro.Cqrs;
using Talvetro.Services;


/// <summary>
/// The commit point of a workflow trigger: dispatches one repository workflow on a ref against the
/// ACTIVE panel's forge.
///
/// Only Gitea is dispatched; any other provider, or a missing owner, repo, workflow or ref, fails
/// without calling the forge. When the command names the workflow file, that file is read on the
/// ref first and a workflow that declares no manual trigger is refused before the write.
/// </summary>
public sealed class DispatchRepoWorkflowCommandHandler(IGiteaClient gitea, IGiteaConnectionStore giteaStore)
    : ICommandHandler<DispatchRepoWorkflowCommand, RepoDispatchResult> {
  private readonly IGiteaClient gitea = gitea;
  private readonly IGiteaConnectionStore giteaStore = giteaStore;

  public async Task<RepoDispatchResult> HandleAsync(DispatchRepoWorkflowCommand command, CancellationToken ct = default) {
    // Field checks come before the provider check, so a command missing fields is Invalid
    // whichever provider it names.
    if (string.IsNullOrWhiteSpace(command.Owner) ||
        string.IsNullOrWhiteSpace(command.Repo) ||
        string.IsNullOrWhiteSpace(command.WorkflowId) ||
        string.IsNullOrWhiteSpace(command.Ref)) {
      return RepoDispatchResult.Failed(RepoWriteFailureKind.Invalid);
    }

    if (!RepoProviders.IsPanelEnabled(command.Provider!) || command.Provider != "gitea") {
      return RepoDispatchResult.Failed(RepoWriteFailureKind.Invalid);
    }

    var connection = this.giteaStore.Get();
    if (connection is null) {
      // No stored connection is reported as not authenticated rather than invalid, so the user is
      // steered to sign in.
      return RepoDispatchResult.Failed(RepoWriteFailureKind.Unauthorized);
    }

    // Before the write: a file that cannot be read just skips the check.
    var rejected = await this.PreCheckAsync(connection, command, ct).ConfigureAwait(false);
    if (rejected is not null) {
      return rejected;
    }

    try {
      await this.gitea.DispatchWorkflowAsync(
        connection.ServerUrl, connection.Token, command.Owner, command.Repo,
        command.WorkflowId, command.Ref, ct).ConfigureAwait(false);
    } catch (OperationCanceledException) {
      throw;
    } catch (GiteaApiException ex) {
      return new RepoDispatchResult(false, new RepoWriteFailure(RepoDispatch.Classify(ex), ex.ForgeMessage));
    } catch (HttpRequestException ex) {
      return RepoDispatchResult.Failed(RepoWriteFailureKind.Network, ex.Message);
    } catch (Exception ex) {
      return RepoDispatchResult.Failed(RepoWriteFailureKind.ForgeError, ex.Message);
    }

    return RepoDispatchResult.Ok;
  }

  /// <summary>
  /// Returns null to go ahead with the dispatch, or a failed result to stop it.
  /// </summary>
  private async Task<RepoDispatchResult?> PreCheckAsync(
    GiteaConnection connection, DispatchRepoWorkflowCommand command, CancellationToken ct) {
    if (string.IsNullOrWhiteSpace(command.WorkflowPath)) {
      return null;
    }

    string? yaml;
    try {
      // The file is read on the requested ref, so the check reflects the workflow as it exists on
      // that branch.
      yaml = await this.gitea.GetFileTextAsync(
        connection.ServerUrl, connection.Token, command.Owner!, command.Repo!,
        command.WorkflowPath!, command.Ref!, ct).ConfigureAwait(false);
    } catch (OperationCanceledException) {
      throw;
    } catch {
      return null;
    }

    // Only an explicit false refuses; a null answer, such as an unparseable file, lets the forge
    // decide.
    return WorkflowTriggers.DeclaresManualTrigger(yaml) == false
      ? RepoDispatchResult.Failed(RepoWriteFailureKind.NotDispatchable)
      : null;
  }
}

/// <summary>
/// The Gitea dispatch rules: the forge's message first, then the structured status.
/// </summary>
internal static class RepoDispatch {
  /// <summary>
  /// Classification for Gitea's dispatch. A message naming the manual trigger or the inputs
  /// decides on its own; otherwise the status code does, with the words splitting the 403s and
  /// telling a missing ref from a missing workflow.
  /// </summary>
  internal static RepoWriteFailureKind Classify(GiteaApiException ex) {
    // A missing forge message becomes empty so the word checks and the length test below need no
    // null handling.
    var message = ex.ForgeMessage ?? "";
    // The message rules run before the status code, so a 404 or 422 naming workflow_dispatch still
    // reads as NotDispatchable.
    if (Mentions(message, "workflow_dispatch") || Mentions(message, "no manual trigger")) {
      return RepoWriteFailureKind.NotDispatchable;
    }

    if (Mentions(message, "input")) {
      return RepoWriteFailureKind.NeedsInputs;
    }

    // Arm order matters: the first matching 403 guard wins, so "disabled" beats a plain message,
    // which beats the scope fallback.
    return ex.StatusCode switch {
      401 => RepoWriteFailureKind.Unauthorized, // a clean 401; transport failures fail to connect instead
      403 when Mentions(message, "disabled") => RepoWriteFailureKind.NotDispatchable,
      403 when message.Length > 0 && !Mentions(message, "scope") => RepoWriteFailureKind.RepoRoleRefused,
      403 => RepoWriteFailureKind.ScopeRefused,
      404 or 422 when MentionsWord(message, "ref") || Mentions(message, "branch") =>
        RepoWriteFailureKind.RefGone,
      404 => RepoWriteFailureKind.Gone,
      422 => RepoWriteFailureKind.ForgeError,
      410 => RepoWriteFailureKind.Gone, // Gone
      402 => RepoWriteFailureKind.ForgeError,
      _ => RepoWriteFailureKind.ForgeError,
    };
  }

  private static bool Mentions(string message, string word) =>
    message.Contains(word, StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// True only when the word sits between non-alphanumerics or the string ends, e.g. "ref" in "bad
  /// ref." but not in "refs".
  /// </summary>
  private static bool MentionsWord(string message, string word) {
    for (var at = message.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
         at = message.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase)) {
      var after = at + word.Length;
      var leftOk = at == 0 || !char.IsLetterOrDigit(message[at - 1]);
      var rightOk = after >= message.Length || !char.IsLetterOrDigit(message[after]);
      if (leftOk && rightOk) {
        return true;
      }
    }

    return false;
  }
}
