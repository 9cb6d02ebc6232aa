using System.Diagnostics;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IShellIntegration"/> for the desktop host: hands paths and URLs to the platform's own
/// opener (Explorer, <c>open</c>, <c>xdg-open</c>). Best-effort: a missing opener is not an error
/// the caller can act on, so a failed start is dropped.
/// </summary>
public sealed class ShellIntegration : IShellIntegration
{
    private static ShellPlatform Platform =>
        OperatingSystem.IsWindows() ? ShellPlatform.Windows
        : OperatingSystem.IsMacOS() ? ShellPlatform.MacOs
        : ShellPlatform.Linux;

    public bool IsSupported => true;

    /// <summary>
    /// Selects the entry in Explorer or Finder; xdg-open cannot select, so on Linux the folder
    /// holding the entry (or the folder itself) is opened.
    /// </summary>
    public void RevealInFileManager(string fullPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fullPath);
        switch (Platform)
        {
            case ShellPlatform.Windows:
                // Explorer parses "/select," itself, so the path is quoted inside one raw argument.
                Start(new ProcessStartInfo("explorer") { Arguments = "/select,\"" + fullPath + "\"" });
                break;
            case ShellPlatform.MacOs:
                Start(Args("open", "-R", fullPath));
                break;
            default:
                var dir = Directory.Exists(fullPath) ? fullPath : Path.GetDirectoryName(fullPath) ?? fullPath;
                Start(Args("xdg-open", dir));
                break;
        }
    }

    /// <summary>Only http and https URLs are handed on; anything else could name a local program.</summary>
    public void OpenExternalUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        switch (Platform)
        {
            case ShellPlatform.Windows:
                Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                break;
            case ShellPlatform.MacOs:
                Start(Args("open", uri.AbsoluteUri));
                break;
            default:
                Start(Args("xdg-open", uri.AbsoluteUri));
                break;
        }
    }

    private static ProcessStartInfo Args(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    private static void Start(ProcessStartInfo psi)
    {
        try
        {
            // The opener runs on by itself; disposing the handle does not stop it.
            using var _ = Process.Start(psi);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No opener on this machine — nothing to show
        }
    }
}
