namespace Talvetro.Ui.State;

/// <summary>
/// Host agent status.
/// </summary>
public enum AgentStatus { Off, Starting, Connected, Crashed, Missing }

/// <summary>
/// Tabs of the .NET right-dock panel.
/// </summary>
public enum DotnetTab { Build, Secrets }

/// <summary>Right-dock Repo panel tabs: Issues | Actions.</summary>
public enum RepoTab { Issues, Actions }

/// <summary>
/// Triage marks for a remote repo's workflows. <see cref="None"/> means untriaged.
/// </summary>
public enum RepoWorkflowMark { None, NoManualTrigger, NeedsInputs }

/// <summary>Right-dock panel buttons.</summary>
public enum RightDock
{
    /// <summary>No right dock.</summary>
    None,
    /// <summary>The files side panel.</summary>
    Files,
    /// <summary>
    /// These three members have no summaries; their panels are not shown here.
    /// </summary>
    Db,
    Dotnet,
    Repo
}
