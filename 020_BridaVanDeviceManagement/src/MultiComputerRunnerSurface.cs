using BridaVan.Drivers.AgentOS;
using BridaVan.Tools.BridaVanController;

namespace BridaVan.DeviceManagement;

/// <summary>
/// A <see cref="RunnerSurface"/> spanning multiple computers, carrying their targets and drivers.
/// </summary>
/// <param name="Targets">The computer targets.</param>
/// <param name="Drivers">The agent OS drivers.</param>
public sealed record MultiComputerRunnerSurface(IReadOnlyList<ComputerTarget> Targets, IReadOnlyList<AgentOSDriver> Drivers)
    : RunnerSurface;
