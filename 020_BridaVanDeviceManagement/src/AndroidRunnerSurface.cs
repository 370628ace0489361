using BridaVan.Tools.Android;

namespace BridaVan.DeviceManagement;

/// <summary>
/// A <see cref="RunnerSurface"/> for Android devices, carrying the <see cref="IAndroidAgentOs"/> device layer and device serial.
/// </summary>
/// <param name="DeviceLayer">The Android agent OS device layer.</param>
/// <param name="Serial">The device serial.</param>
public sealed record AndroidRunnerSurface(IAndroidAgentOs DeviceLayer, string Serial) : RunnerSurface;
