using BridaVan.Configuration;
using BridaVan.Devices.Setup.Android;

namespace BridaVan.Devices.Materialization.Adb;

public sealed partial class AdbService
{
    /// <summary>The adb the configuration names (android.adbPath / BRIDAVAN_ADB_PATH), else the SDK's, a package manager's or PATH's.</summary>
    public static AdbService Over(IConfigService? config) => new(() => AdbPath.Resolve(AdbPath.ConfiguredIn(config)));
}
