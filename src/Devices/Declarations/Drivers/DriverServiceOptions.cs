namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// Knobs for the minimal host.
/// </summary>
/// <param name="PoolClients">Reuse the Client when the profile's pool key matches.</param>
public sealed record DriverServiceOptions(bool PoolClients);
