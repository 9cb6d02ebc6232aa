namespace Talvetro.Ui.State;

/// <summary>
/// Cross-component bridge for the folder picker. A component calls
/// <see cref="Open"/>, and the subscriber to <see cref="Requested"/>
/// renders the picker. A plain event keeps the common case dependency-free.
/// </summary>
public sealed class PickerState
{
    /// <summary>
    /// No subscriber means the event is null and Open only stores the two values; nothing is
    /// rendered.
    /// </summary>
    public event Action? Requested;

    /// <summary>Set when the dialog was opened to relink an existing repo.</summary>
    public string? RelinkPath { get; private set; }

    /// <summary>Agent to preselect in the agent combobox.</summary>
    public string? PreselectAgentId { get; private set; }

    public void Open(string? relinkPath = null, string? preselectAgentId = null)
    {
        // Both values are overwritten on every call, so an earlier relink path or preselected
        // agent never carries into a later plain Open().
        RelinkPath = relinkPath;
        PreselectAgentId = preselectAgentId;
        Requested?.Invoke();
    }
}

/// <summary>
/// Cross-component bridge for the settings modal. A component calls
/// <see cref="Open"/>, and the subscriber to <see cref="OpenRequested"/>
/// renders the modal — same approach as <see cref="PickerState"/>.
/// </summary>
public sealed class SettingsState
{
    public event Action<string?>? OpenRequested;

    /// <summary>
    /// A null tab is passed through to the subscriber unchanged.
    /// </summary>
    public void Open(string? tab = null) => OpenRequested?.Invoke(tab);
}
