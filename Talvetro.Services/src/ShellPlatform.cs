namespace Talvetro.Services;

/// <summary>
/// Which family of shells/package managers the host OS provides.
/// </summary>
public enum ShellPlatform { Windows, MacOs, Linux }
