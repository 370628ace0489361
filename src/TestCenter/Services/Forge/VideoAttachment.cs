namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// A video, never rendered in place. The raw bytes are not part of the value:
/// <see cref="Video"/> is the render to open and its length.
/// </summary>
public sealed record VideoAttachment(
    string Name,
    long SizeBytes,
    ForgeVideo Video) : ForgeAttachment(Name, SizeBytes);
