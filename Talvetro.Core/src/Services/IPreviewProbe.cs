namespace Talvetro.Services;

/// <summary>Checks whether something is listening on a preview port.</summary>
public interface IPreviewProbe
{
    /// <summary>
    /// Returns a plain yes or no, with no detail on why a port is idle.
    /// </summary>
    Task<bool> IsListeningAsync(int port, CancellationToken ct = default);
}
