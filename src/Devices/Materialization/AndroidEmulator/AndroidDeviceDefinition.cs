namespace BridaVan.Devices.Materialization.AndroidEmulator;

/// <summary>
/// One AVD hardware definition, with the human name <c>avdmanager</c> lists it under.
/// </summary>
public sealed record AndroidDeviceDefinition(
    string Id,
    string Name);
