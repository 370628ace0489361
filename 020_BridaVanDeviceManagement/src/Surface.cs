using BridaVan.Drivers;

namespace BridaVan.DeviceManagement;

/// <summary>
/// A control surface exposing the drivers and tools available for cross-cutting concerns.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="Surface"/> aggregates the <see cref="Drivers"/> currently held and exposes a flattened
/// <see cref="Tools"/> view over the targets of all connected drivers.
/// </para>
/// </remarks>
public sealed class Surface
{
    /// <summary>
    /// Gets the drivers held by this surface.
    /// </summary>
    public required IReadOnlyList<Driver> Drivers { get; init; }

    /// <summary>
    /// Gets the tools exposed by all connected drivers on this surface.
    /// </summary>
    public IReadOnlyList<DriverTool> Tools => Drivers.Where(d => d.IsConnected).SelectMany(d => d.Targets)
        .Select(t => t.ToDriverTool()).ToList();

    /// <summary>
    /// Gets the augmentations available on this surface.
    /// </summary>
    public IReadOnlyList<Augmentation> Augmentations { get; init; } = [];
}
