namespace BridaVan.Devices.Declarations.Drivers;

/// <summary>
/// A collection of <see cref="DriverTool"/> objects that a driver publishes as part of its
/// universal tool surface. The capabilities these tools expose are bound later via
/// <c>enable_driver</c> calls. Class-agnostic — declared devices produce groups generically too.
/// </summary>
public sealed class DriverToolGroup
{
    /// <summary>
    /// Both members must be set when the group is built, and Tools has no default.
    /// </summary>
    public required string Name { get; init; }
    public required IReadOnlyList<DriverTool> Tools { get; init; }
}
