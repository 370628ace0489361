namespace BridaVan.Agent.Surface;

/// <summary>
/// Raised when the controller could not be restarted, with a message meant for the user.
/// </summary>
public sealed class ControllerRestartException(string message) : Exception(message);
