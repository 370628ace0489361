using BridaVan.Drivers.AgentOS;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Web;

namespace BridaVan.DeviceManagement;

/// <summary>
/// The live "run surface" a connected device exposes to runners.
/// </summary>
public abstract record RunnerSurface {
    /// <summary>
    /// Credentials made available to runners. Empty by default.
    /// </summary>
    public IReadOnlyList<RunSecret> Secrets { get; init; } = [];
}

/// <summary>
/// Named credential entry listed in Secrets.
/// </summary>
public sealed record RunSecret(
    string Name,
    string Value,
    string Description);

public sealed record DesktopRunnerSurface(
    IAgentOs DeviceLayer,
    AgentOSDriver Driver
) : RunnerSurface;

/// <summary>
/// Unlike the desktop surface, a web surface carries no driver, only its device layer.
/// </summary>
public sealed record WebRunnerSurface(
    IWebAgentOs DeviceLayer
) : RunnerSurface;
