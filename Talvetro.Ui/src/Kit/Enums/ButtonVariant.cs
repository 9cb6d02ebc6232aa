namespace Talvetro.Components.Enums;

/// <summary>Look of a <see cref="Talvetro.Components.Button"/>.</summary>
public enum ButtonVariant
{
    Primary,
    Secondary,
    Ghost,
    Text,
    Danger,
    Soft,
}
