using System.Net;
using System.Net.Sockets;

namespace Talvetro.Services;

/// <summary>
/// <see cref="IPreviewProbe"/> — open a TCP connection to a loopback port and report whether
/// something is listening. A short connect timeout turns a dead port into <c>false</c> rather than a hang.
/// </summary>
public sealed class PreviewProbe : IPreviewProbe
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(1500);

    public async Task<bool> IsListeningAsync(int port, CancellationToken ct = default)
    {
        try
        {
            using var tcp = new TcpClient();
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linking to the caller's token lets either the caller or the 1.5 s limit abort the
            // connect, whichever comes first.
            timeout.CancelAfter(Timeout);
            // Only loopback is probed, so the port is checked on this machine alone.
            await tcp.ConnectAsync(IPAddress.Loopback, port, timeout.Token);
            return tcp.Connected;
        }
        catch
        {
            // Swallowing cancellation too means callers always get a bool and never an exception.
            return false; // refused, timed out, or the caller cancelled — nothing to reach
        }
    }
}
