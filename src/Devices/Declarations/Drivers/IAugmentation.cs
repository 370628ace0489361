namespace BridaVan.Devices.Declarations.Drivers;

using System.Collections.Generic;

/// <summary>
/// Describes one augmentation verb (<c>windows_launch</c>, <c>desktop_script</c>, …): whether it applies
/// to the drivers that are bound and which tools it contributes.
/// </summary>
public interface IAugmentation
{
    /// <summary>Whether this verb applies to the given set of already-bound drivers.</summary>
    bool Applies(IReadOnlyList<Driver> drivers);

    /// <summary>The tools this verb contributes to the driver's published <see cref="DriverToolGroup"/> —
    /// the coherent, per-tool gated surface.</summary>
    IReadOnlyList<DriverTool> Augment(IReadOnlyList<Driver> drivers);
}
