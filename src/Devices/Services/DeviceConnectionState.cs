namespace BridaVan.Devices.Services;

/// <summary>
/// Every state a device's connection can be in; only Failed means an attempt went wrong.
/// </summary>
public enum DeviceConnectionState
{
    NotConnected,
    WaitingForInstance,
    Connecting,
    Connected,

    /// <summary>
    /// The instance is there but there is nothing to connect to yet. Not a
    /// failure, because nothing went wrong.
    /// </summary>
    NotReady,

    /// Dropped by itself, and trying to get back to Connected.
    Reconnecting,

    /// Something asked us to let go, and we are doing it.
    Disconnecting,

    /// The controller is being restarted.
    RestartingController,

    /// The last connection attempt failed.
    Failed,
}

/// <summary>
/// What a device's connection is being asked to do.
/// </summary>
public enum DeviceOperation
{
    /// <summary>
    /// What the connection is doing, as distinct from the state it has reached.
    /// </summary>
    Connecting,
    Reconnecting,
    Disconnecting,
}
