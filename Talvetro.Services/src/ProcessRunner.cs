using System.Diagnostics;
using System.Text;

namespace Talvetro.Services;

/// <summary>
/// Runs one external command to completion with a time limit and a cap on captured output, so a
/// hung or chatty tool can neither stall nor flood its caller.
/// </summary>
internal static class ProcessRunner
{
    /// <summary>
    /// Starts <paramref name="exe"/> in <paramref name="cwd"/> with stdin closed. Each stream keeps
    /// at most <paramref name="maxChars"/> characters (the rest is read and dropped, and
    /// <see cref="ProcessResult.Truncated"/> is set). Past <paramref name="timeout"/> the process
    /// tree is killed and the result comes back with <see cref="ProcessResult.TimedOut"/> and exit
    /// code -1. Cancelling <paramref name="ct"/> kills it too and throws
    /// <see cref="OperationCanceledException"/>; a command that cannot start throws as
    /// <see cref="Process.Start()"/> does.
    /// </summary>
    public static async Task<ProcessResult> RunBoundedAsync(
        string exe, string cwd, TimeSpan timeout, int maxChars, CancellationToken ct, params string[] args)
    {
        var start = new ProcessStartInfo(exe)
        {
            WorkingDirectory = cwd,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException($"Could not start '{exe}'.");
        process.StandardInput.Close();

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);

        // The readers run on their own token: they stop at end of stream, which the kill brings.
        var stdout = ReadBoundedAsync(process.StandardOutput, maxChars);
        var stderr = ReadBoundedAsync(process.StandardError, maxChars);

        var timedOut = false;
        try
        {
            await process.WaitForExitAsync(limit.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            // The caller's own cancellation is not a timeout: it propagates.
            ct.ThrowIfCancellationRequested();
            timedOut = true;
        }

        var (outText, outCut) = await stdout.ConfigureAwait(false);
        var (errText, errCut) = await stderr.ConfigureAwait(false);
        return new ProcessResult(
            timedOut ? -1 : process.ExitCode, outText, errText, timedOut, outCut || errCut);
    }

    private static async Task<(string Text, bool Truncated)> ReadBoundedAsync(StreamReader reader, int maxChars)
    {
        var kept = new StringBuilder();
        var truncated = false;
        var buffer = new char[8192];
        int read;
        // Keeps draining past the cap, so the child never blocks on a full pipe.
        while ((read = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            var room = maxChars - kept.Length;
            if (read > room) truncated = true;
            if (room > 0) kept.Append(buffer, 0, Math.Min(room, read));
        }
        return (kept.ToString(), truncated);
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { } // exited between the check and the kill
    }
}
