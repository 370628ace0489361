namespace BridaVan.Tools.Computer;

/// <summary>
/// Flags representing special keyboard modifier keys often used in combination with other keys.
/// </summary>
[Flags]
public enum ModifierKeys
{
    /// <summary>
    /// No modifier keys are pressed.
    /// </summary>
    None = 0,

    /// <summary>
    /// The Command key (⌘) on macOS, or equivalent "Windows" key on other systems.
    /// </summary>
    Command = 1,

    /// <summary>
    /// The Alt key (Option on macOS), used for alternative actions.
    /// </summary>
    Alt = 2,

    /// <summary>
    /// The Control key (Ctrl), primarily used for system or application-specific commands.
    /// </summary>
    Control = 4,

    /// <summary>
    /// The Shift key, used to modify the typed or pressed character.
    /// </summary>
    Shift = 8,

    /// <summary>
    /// The Right Shift key, for devices that differentiate left/right Shift.
    /// </summary>
    RightShift = 16,
}
