namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// A width and height in pixels of a companion device's capture or viewport.
/// </summary>
public sealed record CompanionSize(int Width, int Height);
