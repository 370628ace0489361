namespace BridaVan.Tools.Computer;

/// <summary>
/// A screen position in pixels, such as the mouse position.
/// </summary>
public sealed record Point(int X, int Y);
