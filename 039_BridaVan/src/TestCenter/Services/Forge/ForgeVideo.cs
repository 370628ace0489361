namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// A playable render of a video attachment and its length in seconds.
/// </summary>
public sealed record ForgeVideo(string Path, double DurationSeconds);
