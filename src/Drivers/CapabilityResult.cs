namespace BridaVan.Drivers;

/// <summary>
/// Every field is optional; a default instance has no text, no image, no error.
/// </summary>
public sealed record CapabilityResult(
    string? Text = null,
    string? Base64Image = null,
    bool IsError = false);
