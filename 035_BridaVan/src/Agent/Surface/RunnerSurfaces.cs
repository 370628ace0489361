namespace BridaVan.Agent.Surface;

/// <summary>
/// Maps each concrete RunnerSurface to its run device and its desktop drivers; any new surface kind
/// must be added to both switches, or ToRunDevice throws and AgentOsDrivers silently returns
/// nothing.
/// </summary>
public static class RunnerSurfaces
{
    /// <summary>
    /// The run device owned by a surface.
    /// Kept as a free helper: <see cref="RunnerSurfaces"/> already sits on top of the driver layer
    /// (it builds desktop surfaces), and putting this onto the model would invert that direction.
    /// </summary>
    // The secrets travel with the run device — part of its declaration, not a separate argument anywhere.
    public static Operations.Run.Engine.RunDevice ToRunDevice(this RunnerSurface surface) => surface switch
    {
        DesktopRunnerSurface d => new Operations.Run.Engine.ComputerRunDevice(d.DeviceLayer) { Secrets = [.. surface.Secrets.Select(s => new Secret(s.Name, s.Value, s.Description))] },
        // A multi-computer environment builds its own coordinator run device: one controller agent per computer.
        MultiComputerRunnerSurface m => new Operations.Run.Engine.MultiComputerRunDevice(m.Targets) { Secrets = [.. surface.Secrets.Select(s => new Secret(s.Name, s.Value, s.Description))] },
        WebRunnerSurface w => new Operations.Run.Engine.WebRunDevice(w.DeviceLayer) { Secrets = [.. surface.Secrets.Select(s => new Secret(s.Name, s.Value, s.Description))] },
        AndroidRunnerSurface a => new Operations.Run.Engine.AndroidRunDevice(a.DeviceLayer, a.Serial) { Secrets = [.. surface.Secrets.Select(s => new Secret(s.Name, s.Value, s.Description))] },
        IosRunnerSurface i => new Operations.Run.Engine.IosRunDevice(i.DeviceLayer) { Secrets = [.. surface.Secrets.Select(s => new Secret(s.Name, s.Value, s.Description))] },
        _ => throw new InvalidOperationException($"Unsupported runner surface: {surface.GetType().Name}"),
    };

    /// <summary>
    /// The AgentOS drivers a workflow needs a controller connection for — the universal "this surface has a
    /// desktop part to connect" query (<see cref="BridaVan.Devices.Drivers.AgentOS.AgentOSControllerPacing"/> is
    /// the same rule for the send cadence): every one of a multi-computer environment's computers, the lone
    /// desktop driver of a same-device one, none otherwise.
    /// </summary>
    public static IEnumerable<Devices.Drivers.AgentOS.AgentOSDriver> AgentOsDrivers(this RunnerSurface surface) =>
        surface switch
        {
            DesktopRunnerSurface d => [d.Driver],
            MultiComputerRunnerSurface m => m.Drivers,
            _ => [],
        };

    /// <summary>
    /// Turns a controller connection failure into one user-facing message. An uninstalled BridaVan AgentOS controller
    /// is the common cause and earns its one-line install hint wherever it surfaces — Zod validation (during the
    /// override build) or the controller connection itself; anything else passes through naming the profile.
    /// </summary>
    public static string ConnectFailureMessage(string profileName, Exception ex)
    {
        // Walks the whole InnerException chain, so a ControllerNotFoundException wrapped at any
        // depth still yields the install hint; the first match wins and the loop ends when
        // InnerException is null.
        for (Exception? e = ex; e is not null; e = e.InnerException)
            if (e is ControllerNotFoundException)
                return $"Couldn't connect '{profileName}' automatically. Please make sure " +
                    $"BridaVan AgentOS is installed on '{profileName}'. See " +
                    "https://docs.vendor.example/docs/agentos/installation/standalone";
        // Only the outermost exception's message is shown here, even when the cause sits deeper in
        // the chain.
        return $"Couldn't connect '{profileName}' automatically: {ex.Message}";
    }
}
