/*
 * Declares shell actions: revealing a path in the file manager and opening a URL externally.
 */
namespace Talvetro.Services;

public interface IShellIntegration
{
    bool IsSupported { get; }
    void RevealInFileManager(string fullPath);
    void OpenExternalUrl(string url);
}
