/*
 * Bundles an exit code, two output strings, and timeout and truncation flags into one immutable
 * value.
 */
namespace Talvetro.Services;

/// <summary>
/// Being a positional record, two results are equal only when all five fields match.
/// </summary>
internal sealed record ProcessResult(
    int ExitCode,
    string StdOut,
    string StdErr,
    bool TimedOut,
    bool Truncated);
