namespace Talvetro.Operations.Dotnet;

/// <summary>The things this IDE can ask a .NET project to do.</summary>
public enum DotnetAction { Build, Run, Test, Clean, Restore, Watch }
