namespace BridaVan.Devices.Declarations.Drivers;

using System.Collections.Generic;

/// <summary>
/// The unit of universal-tools: one named <see cref="ILocator"/> plus the set of
/// <see cref="Capability"/> instances that become available once the user binds this target via
/// <c>enable_driver</c>. The virtual tool emitted in <c>tools/list</c> carries this target's name
/// and the union of its capabilities; the individual capabilities have no virtual tool of their own.
/// </summary>
public sealed class Target
{
    public required string Name { get; init; }
    public required ILocator Locator { get; init; }
    /// <summary>
    /// Unlike Name and Locator, this can still be reassigned after construction; ToDriverTool reads
    /// the current list on each call.
    /// </summary>
    public IReadOnlyList<Capability> Capabilities { get; set; } = Array.Empty<Capability>();

    /// <summary>
    /// Build the universal-tool surface for this target.
    /// </summary>
    public DriverTool ToDriverTool()
        => new()
        {
            Name = Name,
            Capabilities = Capabilities,
        };
}
