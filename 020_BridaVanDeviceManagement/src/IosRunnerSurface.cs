using BridaVan.Tools.Ios;

namespace BridaVan.DeviceManagement;

/// <summary>
/// A <see cref="RunnerSurface"/> for iOS devices, carrying the <see cref="IIosAgentOs"/> device layer and endpoint.
/// </summary>
/// <param name="DeviceLayer">The iOS agent OS device layer.</param>
/// <param name="Endpoint">The device endpoint address.</param>
public sealed record IosRunnerSurface(IIosAgentOs DeviceLayer, string Endpoint) : RunnerSurface;
