using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Specs;

using BridaVan.Devices.Setup.Ios;

namespace BridaVan.Devices.Drivers.Idb;

/// <summary>Constructs <see cref="IosSimulatorDriver"/> for iOS-simulator profiles.</summary>
public sealed class IosSimulatorDriverFactory : IDriverFactory
{
    /// <summary>
    /// Null when no idb Setup extension was registered; Needs then asks for nothing.
    /// </summary>
    private IdbCompanionSetup? _idbCompanion;

    /// <summary>Builds the factory, optionally with the <c>idb</c> Setup extension registered.</summary>
    public IosSimulatorDriverFactory(IdbCompanionSetup? idbCompanion = null)
    {
        _idbCompanion = idbCompanion;
    }

    /// <inheritdoc />
    public bool Supports(DeviceProfile profile) => profile.Client is IosClientSpec;

    /// <inheritdoc />
    public IReadOnlyList<BridaVan.Devices.Declarations.Setup.ISetup> Needs(DeviceProfile profile)
    {
        // Only managed profiles need the companion setup, since an unmanaged profile connects to a
        // companion that already runs at host and port; without a registered extension nothing is
        // requested.
        return profile.Client is IosClientSpec { Managed: true } && _idbCompanion is not null
            ? [_idbCompanion]
            : [];
    }

    /// <inheritdoc />
    public Driver Create(DeviceProfile profile, Client client) =>
        new IosSimulatorDriver((IosClientSpec)profile.Client, profile.Name);
}
