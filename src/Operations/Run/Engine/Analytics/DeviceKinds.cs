using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// Maps a device's kind and its properties onto the closed
/// <see cref="DeviceKind"/> set of what the analytics event reports.
/// </summary>
public static class DeviceKinds
{
    /// <summary>
    /// Gets the kind the analytics event reports for <paramref name="profile"/>.
    /// </summary>
    public static DeviceKind Of(Profile profile) => profile switch
    {
        EnvironmentProfile => DeviceKind.Environment,
        DeviceProfile device => OfDevice(device),
        _ => DeviceKind.Other,
    };

    // A web browser is always reported as managed; an Android device with a
    // provision is a managed one, and one without is attached as it is.
    private static DeviceKind OfDevice(DeviceProfile device) => device.Kind switch
    {
        "agent-os" => OfComputer(device),
        "web-browser" => DeviceKind.WebBrowser,
        "android" => device.Provision is null ? DeviceKind.AndroidDevice : DeviceKind.AndroidEmulator,
        "ios" => DeviceKind.IosSimulator,
        "companion" => DeviceKind.Companion,
        _ => DeviceKind.Other,
    };

    // A provisioned computer is a managed Linux one; a loopback agent, or none
    // configured, is the local machine; anything else is a remote agent.
    private static DeviceKind OfComputer(DeviceProfile device) =>
        device.Provision is not null ? DeviceKind.RemoteVm
        : device.Client is AgentOSClientSpec { IsLoopback: true }
        or null ? DeviceKind.ThisComputer
        : DeviceKind.RemoteComputer;
}
