namespace BridaVan.Shared;

/// <summary>
/// Decides which exceptions a fire-and-forget call swallows, so that a failing effect never takes the work it sits
/// next to down with it; the same rule as the devices' and the run engine's <c>Boundary</c>.
/// </summary>
public static class Boundary
{
    /// <summary>Whether <paramref name="ex"/> may be swallowed: anything but cancellation and out-of-memory.</summary>
    public static bool Tolerates(Exception ex) => BridaVan.Devices.Declarations.Boundary.Tolerates(ex);
}
