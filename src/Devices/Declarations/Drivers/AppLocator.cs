namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Every selector is optional, so a default instance sets none of them.
/// </summary>
public sealed record AppLocator(
    string? ProcessName = null,
    string? Path = null,
    int? ProcessId = null,
    LaunchIfMissing? LaunchIfMissing = null,
    bool IncludeHidden = false) : ILocator;
