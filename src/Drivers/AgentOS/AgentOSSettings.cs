namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Keys for the AgentOS client settings.
/// </summary>
public static class AgentOsSettingsKeys
{
    /// <summary>
    /// Custom path to the AgentOS controller binary.
    /// </summary>
    public const string ControllerPath = "agentos.controller_path";
}

/// <summary>
/// Mouse buttons supported by AgentOS clicks.
/// </summary>
public enum MouseButton
{
    /// <summary>
    /// Primary mouse button.
    /// </summary>
    Left,

    /// <summary>
    /// Tertiary mouse button.
    /// </summary>
#pragma warning disable CA1720 // Identifier contains type name - "Middle" refers to the middle mouse button, not a type
    Middle,
#pragma warning restore CA1720

    /// <summary>
    /// Secondary mouse button.
    /// </summary>
    Right,
}
