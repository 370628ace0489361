using BridaVan.Devices.Declarations.Provisioning;

namespace BridaVan.Devices.Materialization.IosSimulator;

/// <summary>The iOS Simulator instance's phases and their default timeouts.</summary>
public static class IosSimulatorPhases
{
    /// <summary>
    /// Applies to the create, shut down and delete simctl calls, which all share one timeout.
    /// </summary>
    private const int DefaultSimctlMinutes = 2;

    /// <summary>
    /// Booting gets longer than the other steps, 3 minutes against 2.
    /// </summary>
    private const int DefaultBootMinutes = 3;

    private static readonly TimeSpan DefaultSimctlTimeout = TimeSpan.FromMinutes(DefaultSimctlMinutes);

    public static InstancePhase Create { get; } = new("simctl", "Creating…", DefaultSimctlTimeout);
    /// <summary>
    /// The hint tells the user a timed-out boot may still finish, and that Start can be pressed
    /// again once the home screen shows.
    /// </summary>
    public static InstancePhase Boot { get; } = new("boot", "Booting…", TimeSpan.FromMinutes(DefaultBootMinutes),
        "It may still be coming up. Press Start again once the Simulator shows the home screen.");
    public static InstancePhase Shutdown { get; } = new("simctl", "Shutting down…", DefaultSimctlTimeout);
    public static InstancePhase Delete { get; } = new("simctl", "Deleting simulator…", DefaultSimctlTimeout);
}
