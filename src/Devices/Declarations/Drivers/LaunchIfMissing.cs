namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Command is a list of strings that is held as given.
/// </summary>
public sealed record LaunchIfMissing(IReadOnlyList<string> Command);
