namespace BridaVan.Models;

/// <summary>
/// How model output coordinates relate to native frames.
/// <see cref="Coordinates"/> selects how raw coordinate fields must be
/// interpreted; <see cref="ImageScaler"/> maps native frame space to encoded / API pixel space.
/// </summary>
public sealed record ModelVision(
    VlmCoordinateSpace Coordinates,
    IImageScaler ImageScaler)
{
    /// <summary>
    /// Default: pixel coordinates with the contained image scaler.
    /// </summary>
    public static ModelVision Default { get; } = new(
        Coordinates: PixelCoordinateSpace.Instance,
        ImageScaler: ContainedImageScaler.Default);
}
