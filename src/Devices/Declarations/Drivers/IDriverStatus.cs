namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>The status a <see cref="Driver"/> exposes for the host to read.</summary>
public interface IDriverStatus
{
    /// <summary>True once the driver is initialised and usable.</summary>
    bool IsReady { get; }
}
