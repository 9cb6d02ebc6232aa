/*
 * Opens the command's URL through shell integration when it is supported; otherwise the command
 * completes without doing anything.
 */
using Talvetro.Cqrs;
using Talvetro.Services;

namespace Talvetro.Operations.Shell;

public sealed class OpenExternalUrlCommandHandler(IShellIntegration shell) : ICommandHandler<OpenExternalUrlCommand>
{
    public Task HandleAsync(OpenExternalUrlCommand c, CancellationToken ct = default)
    {
        if (shell.IsSupported)
            shell.OpenExternalUrl(c.Url);

        return Task.CompletedTask;
    }
}
