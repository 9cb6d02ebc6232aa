namespace Talvetro.Components.Enums;

/// <summary>Colour of a <see cref="Talvetro.Components.StatusDot"/>.</summary>
public enum StatusTone
{
    Idle,
    Running,
    Transitioning,
    Error,
    Success,
    Info,
    Danger,
}
