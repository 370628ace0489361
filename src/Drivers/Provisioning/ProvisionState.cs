namespace BridaVan.Drivers.Provisioning;

/// <summary>
/// Lifecycle state of a cell.
/// </summary>
public enum ProvisionState
{
    /// <summary>
    /// The cell does not exist.
    /// </summary>
    Absent,

    /// <summary>
    /// The cell has been created but its server has not been started yet.
    /// </summary>
    Created,

    /// <summary>
    /// The server inside the cell is starting.
    /// </summary>
    Starting,

    /// <summary>
    /// The server inside the cell is up and reachable.
    /// </summary>
    Running,

    /// <summary>
    /// The server inside the cell is shutting down.
    /// </summary>
    Stopping,

    /// <summary>
    /// The server inside the cell is not running, but the cell still exists.
    /// </summary>
    Stopped,

    /// <summary>
    /// Provisioning failed.
    /// </summary>
    Error,
}
