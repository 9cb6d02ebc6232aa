namespace Talvetro.Services;

/// <summary>What one project file builds into.</summary>
public enum DotnetProjectKind { Runnable, Test, Library }

/// <summary>Which toolchain a <see cref="DotnetWorkspace"/> resolved to.</summary>
public enum DotnetToolchain { Sdk, MsBuild }
