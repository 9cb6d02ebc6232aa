namespace Talvetro.Tools.Db;

/// <summary>Sidecar error taxonomy. Driver failures pass through verbatim beside these.</summary>
internal static class ErrorCodes
{
    /// <summary>
    /// These strings are matched by the orchestrator, so their values are part of the protocol.
    /// </summary>
    public const string BadRequest = "bad_request";
    public const string NotOpen = "not_open";
    public const string UnknownOp = "unknown_op";
    public const string TooLarge = "too_large";
    public const string Internal = "internal";
}
