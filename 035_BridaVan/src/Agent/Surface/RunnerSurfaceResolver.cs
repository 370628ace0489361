using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;

namespace BridaVan.Agent.Surface;

/// <summary>
/// Picks exactly one surface per profile and driver list; a driver whose connection is not open
/// fails here with a user-facing message instead of a null later.
/// </summary>
internal static class RunnerSurfaceResolver
{
    // A single-computer environment behaves exactly as before (the lone computer is the implicit
    // default through the stock Controller). An environment spanning several computers gets their
    // surface — the run-time coordinator.
    public static RunnerSurface Resolve(Profile profile, IReadOnlyList<Driver> drivers) =>
        profile is EnvironmentProfile && drivers.Count != 1
            ? drivers.All(d => d is AgentOSDriver)
                ? MultiComputerSurface(drivers)
                : throw new NotSupportedException(
                    drivers.Select(d => d.GetType()).Distinct().Count() > 1
                        ? $"Environment '{profile.Name}' spans platforms, which the C# runner does not support yet."
                        : $"Environment '{profile.Name}' has several devices of one kind other than computers, which the C# runner does not support yet.")
            : SingleDriverSurface(drivers[0]);

    /// <summary>
    /// Callers reach this only when every driver is an AgentOSDriver, so the OfType filter keeps
    /// the full list in its original order.
    /// </summary>
    private static RunnerSurface MultiComputerSurface(IReadOnlyList<Driver> drivers)
    {
        // Each Controller connects its own computer (BridaVan-Remote-Device-Id sits on every gRPC call), so a
        // workflow action has no meaningful default target — an unaddressed one fails with "No remote device".
        // (The stock Controller is the untargeted fallback for Nuggets.)
        List<Devices.Drivers.AgentOS.AgentOSDriver> computers = [.. drivers.OfType<Devices.Drivers.AgentOS.AgentOSDriver>()];
        // Targets and computers are built from the same list in the same order, so index i of each
        // refers to the same computer.
        return new MultiComputerRunnerSurface([.. computers.Select(d => d.Client.Target
            ?? throw new InvalidOperationException(
                // Normally unreachable — `agents open` establishes every computer's connection up front — but kept
                // as a precise diagnostic rather than a bare null.
                $"Computer '{d.Client.ComputerId ?? d.Endpoint}' of this environment has no live SDK controller connection — connect the device first."))], computers);
    }

    /// <summary>
    /// An empty list never gets here from Resolve on a non-environment profile, because drivers[0]
    /// there throws ArgumentOutOfRangeException first; an environment profile with zero drivers
    /// goes to the multi-computer branch.
    /// </summary>
    private static RunnerSurface SingleDriverSurface(Driver driver) => driver switch
    {
        // A desktop driver behind its controller bridge operates one computer of the (multi-computer) SDK
        // controller, identified by the driver's own remote device — so its run device is a Controller
        // targeting that computer and the driver's connection rides along for run-start setup.
        AgentOSDriver agentOS => new DesktopRunnerSurface(
            agentOS.DeviceLayer ?? throw new InvalidOperationException(
                "The desktop controller connection isn't open — connect the device first."), agentOS),

        WebBrowserDriver web => new WebRunnerSurface(
            web.DeviceLayer ?? throw new InvalidOperationException("Browser session didn't start.")),

        AndroidDeviceDriver android => new AndroidRunnerSurface(
            android.DeviceLayer ?? throw new InvalidOperationException(
                $"Android device '{android.Serial}' isn't connected."), android.Serial),

        IosSimulatorDriver ios => new IosRunnerSurface(
            ios.DeviceLayer ?? throw new InvalidOperationException(
                $"iOS simulator at '{ios.Endpoint}' isn't connected."), ios.Endpoint),

        _ => throw new InvalidOperationException($"Unsupported surface driver: {driver.GetType().Name}"),
    };
}
