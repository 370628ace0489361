using BridaVan.Drivers.Ios.Profiles;

namespace BridaVan.Drivers.Ios;

/// <summary>
/// Creates an <see cref="IosSimulatorDriver"/> from an iOS simulator profile.
/// </summary>
/// <param name="profile">The iOS simulator profile to drive.</param>
public delegate IosSimulatorDriver IosSimulatorDriverFactory(IosSimulatorProfile profile);
