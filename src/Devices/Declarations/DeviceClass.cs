namespace BridaVan.Devices.Declarations;

/// <summary>Authored descriptive class for a device.</summary>
public enum DeviceClass
{
    /// <summary>
    /// Descriptive only; nothing shown branches on these values.
    /// </summary>
    Phone,
    Tablet,
    Hmi
}
