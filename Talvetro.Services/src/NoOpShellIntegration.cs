namespace Talvetro.Services;

/// <summary>
/// <see cref="IShellIntegration"/> where no desktop shell is at hand (server mode, demo mode):
/// not supported, and the calls do nothing.
/// </summary>
public sealed class NoOpShellIntegration : IShellIntegration
{
    public bool IsSupported => false;

    public void RevealInFileManager(string fullPath) { }

    public void OpenExternalUrl(string url) { }
}
