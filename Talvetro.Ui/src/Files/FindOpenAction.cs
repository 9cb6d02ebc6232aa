namespace Talvetro.Ui.Files;

/// <summary>
/// Where Find & Open routes a picked file path.
/// </summary>
public enum FindOpenAction
{
    /// <summary>Open via the app bar.</summary>
    AppBar,
    /// <summary>Switch to the raw view, then open via the app bar.</summary>
    SwitchToRawThenAppBar,
    /// <summary>Open in the editor panel.</summary>
    EditorPanel
}
