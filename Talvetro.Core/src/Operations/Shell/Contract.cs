namespace Talvetro.Operations.Shell;

/// <summary>Opens a URL with the platform's browser.</summary>
public sealed record OpenExternalUrlCommand(string Url);
