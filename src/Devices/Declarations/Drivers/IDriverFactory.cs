namespace BridaVan.Devices.Declarations.Drivers;

using BridaVan.Devices.Declarations.Setup;

/// <summary>Builds drivers per profile kind over a client.</summary>
public interface IDriverFactory
{
    /// <summary>True for profile kinds this factory builds a driver for.</summary>
    bool Supports(DeviceProfile profile);

    /// <summary>Prerequisites for a profile — one per need.</summary>
    IReadOnlyList<ISetup> Needs(DeviceProfile profile);

    /// <summary>Builds a driver for <paramref name="profile"/> over <paramref name="client"/>.</summary>
    Driver Create(DeviceProfile profile, Client client);
}
