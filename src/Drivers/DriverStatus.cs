namespace BridaVan.Drivers;

/// <summary>
/// Each driver supplies its own status subtype; only readiness is shared.
/// </summary>
public abstract record DriverStatus
{
    public abstract bool IsReady { get; }
}
