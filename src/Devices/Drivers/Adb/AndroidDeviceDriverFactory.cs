using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Setup;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Drivers.Adb;

/// <summary>
/// Builds <see cref="AndroidDeviceDriver"/>s — one per device profile whose
/// client spec is an <see cref="AndroidClientSpec"/>. The connection to the
/// device is opened when the driver is initialized.
/// </summary>
public sealed class AndroidDeviceDriverFactory : IDriverFactory
{
    /// <summary>
    /// Optional: without it the factory declares no setup, and adb must already be available.
    /// </summary>
    private readonly AndroidPlatformToolsSetup? _platformTools;

    public AndroidDeviceDriverFactory(AndroidPlatformToolsSetup? platformTools = null)
    {
        _platformTools = platformTools;
    }

    public bool Supports(DeviceProfile profile) => profile.Client is AndroidClientSpec;

    public IReadOnlyList<ISetup> Needs(DeviceProfile profile)
    {
        // The same setup instance is returned for every profile, so the orchestrator can run it
        // once for all Android devices.
        return _platformTools is null ? [] : [_platformTools];
    }

    public Driver Create(DeviceProfile profile, Client client)
        => new AndroidDeviceDriver((AndroidClientSpec)profile.Client, profile.Name);
}
