namespace Talvetro.Ui.Preview;

/// <summary>
/// Preview-tab routing decisions.
/// </summary>
public enum PreviewClickKind
{
    /// <summary>Host already alive; reveal the existing tab.</summary>
    ShowExisting,
    /// <summary>Claim the host for an additional side.</summary>
    ClaimAdditional,
    /// <summary>Host alive on a different port; retarget it.</summary>
    Retarget,
    /// <summary>No usable record; the caller probes.</summary>
    ProbeNeeded
}
