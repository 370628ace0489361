using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using DeviceKind = BridaVan.Operations.Run.Engine.Analytics.DeviceKind;

namespace BridaVan.Agent.Surface;

/// <summary>
/// Classifies each surface variant into the product's low-cardinality device taxonomy.
/// </summary>
public static class DeviceKinds {
    /// <summary>
    /// Any profile variant not matched here lands in Unknown rather than throwing.
    /// </summary>
    public static DeviceKind Of(Profile profile) => //
        profile switch {
            DeviceProfile device => OfDevice(device),
            EnvironmentProfile => DeviceKind.Environment,
            _ => DeviceKind.Unknown,
        };

    private static DeviceKind OfDevice(DeviceProfile device) => //
        device.Kind switch {
            "agent-os" => OfComputer(device),
            "web-browser" => DeviceKind.WebBrowser,
            "android" => device.Provision is not null ? DeviceKind.ProvisionedAndroid : DeviceKind.MobileAndroid,
            "ios" => DeviceKind.MobileIos,
            "companion" => DeviceKind.Device,
            _ => DeviceKind.Unknown,
        };

    /// <summary>
    /// A provisioned instance counts as provisioned even when its client is loopback. No client, or
    /// a loopback AgentOS client, means the local desktop, and any other client means remote.
    /// </summary>
    private static DeviceKind OfComputer(DeviceProfile device) => //
        device.Provision is not null
            ? DeviceKind.ProvisionedComputer
            : device.Client is AgentOSClientSpec { IsLoopback: true } or null
                ? DeviceKind.Desktop
                : DeviceKind.RemoteComputer;
}
