namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// Whether hardware acceleration is usable for the emulator.
/// </summary>
public enum AccelerationVerdict
{
    Usable,
    Unusable,
    /// <summary>
    /// For when acceleration could not be determined, as distinct from found unusable.
    /// </summary>
    Unknown
}
