namespace BridaVan.TestCenter.Services.Forge;

/// <summary>
/// A picture, rendered inline.
/// </summary>
public sealed record ImageAttachment(
    string Name,
    long SizeBytes,
    UiScreenshot Image) : ForgeAttachment(Name, SizeBytes);
