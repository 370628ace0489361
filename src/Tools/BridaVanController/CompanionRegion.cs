namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// A rectangle within companion-capture space that the modeled viewport is fitted to, in capture-area pixels
/// (<c>XMin</c>/<c>YMin</c> inclusive, <c>XMax</c>/<c>YMax</c> exclusive).
///
/// Setting a region on a <see cref="CompanionDefinition"/> makes the controller report and measure the target
/// window (<c>viewport</c>) inside that rectangle rather than over the whole capture area. Use it when the
/// capture area extends beyond the target window, so the window does not take up the whole capture.
/// </summary>
public sealed record CompanionRegion(int XMin, int YMin, int XMax, int YMax);
