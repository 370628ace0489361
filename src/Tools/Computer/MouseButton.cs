namespace BridaVan.Tools.Computer;

/// <summary>
/// Represents the possible mouse buttons used in computer input actions.
/// </summary>
public enum MouseButton
{
    /// <summary>
    /// The left mouse button.
    /// </summary>
    Left = 0,

    /// <summary>
    /// The middle (wheel) mouse button.
    /// </summary>
    Middle = 1,

    /// <summary>
    /// The right mouse button.
    /// </summary>
    Right = 2,
}
