using BridaVan.Devices.Setup;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary>
/// The simulator record and its apps, separated from provisioner orchestration.
/// </summary>
public sealed partial class IosSimulatorProvisioner
{
    /// <summary>
    /// Apps that surface a booted simulator's window on the host desktop.
    /// </summary>
    /// <remarks>
    /// Different Xcode versions accept different identifiers; the first that opens ends the
    /// attempt. The device manager is a last resort for systems where the simulator
    /// app alone is not installed.
    /// </remarks>
    internal static readonly string[] SimulatorWindowApps =
    [
        "com.apple.iphonesimulator",
        "com.apple.dt.Devices",
    ];

    /// <summary>
    /// One simulator's row from <c>simctl list devices --json</c>, under a particular runtime.
    /// </summary>
    internal sealed record ListedSimulator(string Name, string Runtime, string State);

    /// <summary>
    /// The Udid is what simctl verbs address; the Name is the handle it was found by.
    /// </summary>
    private sealed record SimDevice(string Udid, string Name, string State);
}
