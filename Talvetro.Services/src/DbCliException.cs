namespace Talvetro.Services;

/// <summary>
/// A failure of the database helper or of the exchange with it. <see cref="Code"/> is the helper's
/// error code, or one of the app's own (<c>cli_missing</c>, <c>cli_down</c>, <c>desync</c>, …).
/// </summary>
public sealed class DbCliException(string message, string code) : Exception(message)
{
    public string Code { get; } = code;
}
