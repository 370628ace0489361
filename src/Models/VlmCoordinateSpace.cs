namespace BridaVan.Models;

/// <summary>
///     Declares the coordinate space a VLM emits in, so the SDK can map its response back
///     into screenshot pixels. The provider tells the SDK which.
/// </summary>
public abstract class VlmCoordinateSpace
{
    /// <summary>
    /// Shared by the scaled and normalised prompts; the pixel prompt spells out the same line
    /// inline.
    /// </summary>
    private protected const string CommonPromptLine =
        "* Coordinate origin is the top-left corner (0, 0)";
    /// <summary>Maps a model-emitted coordinate into the target display's pixel space.</summary>
    public abstract (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight);

    /// <summary>The coordinate-convention paragraph appended to the system prompt.</summary>
    public abstract string BuildPromptSection();

    /// <summary>
    ///     Whether this space uses the screenshot's own pixel grid.
    /// </summary>
    public virtual bool MapsToScreenshotPixels => false;
}

/// <summary>
///     Pixels matching the screenshot — the caller's screenshot is the authoritative pixel
///     space and the model emits coordinates in it directly.
/// </summary>
public sealed class PixelCoordinateSpace : VlmCoordinateSpace
{
    /// <summary>The single shared instance; this type carries no per-call state.</summary>
    public static PixelCoordinateSpace Instance { get; } = new();

    /// <summary>
    /// The only space that reports true, because it returns coordinates unchanged.
    /// </summary>
    public override bool MapsToScreenshotPixels => true;

    /// <summary>
    /// The target size is ignored and the value is truncated toward zero, so (12.9, 3.7) becomes
    /// (12, 3).
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)x, (int)y);

    public override string BuildPromptSection() => """
                                                   * Coordinate origin is the top-left corner (0, 0)
                                                   * Coordinates are in pixel space matching the screenshot dimensions
                                                   """;
}

/// <summary>
///     Model-flavour pixel space: x in <c>[0, width)</c>, y in <c>[0, height)</c>, maps via
///     simple ratio scaling onto the target display.
/// </summary>
public sealed class ScaledCoordinateSpace : VlmCoordinateSpace
{
    /// <summary>
    /// Width and Height are divisors in MapToTarget, so zero or negative values are rejected here.
    /// </summary>
    public ScaledCoordinateSpace(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// The multiply happens before the divide, in double. On a 1000x1000 grid with a 1920x1080
    /// target, (500, 250) maps to (960, 270).
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)(x * targetWidth / Width), (int)(y * targetHeight / Height));

    /// <summary>
    /// The prompt names the same Width and Height that MapToTarget divides by, so the model and the
    /// mapping use one grid.
    /// </summary>
    public override string BuildPromptSection() => $"""
                                                    {CommonPromptLine}
                                                    * Emit coordinates in a {Width}x{Height} normalised grid: 0 <= x < {Width}, 0 <= y < {Height}
                                                    """;
}

/// <summary>
///     Floats in [0..1] × display dimensions.
/// </summary>
public sealed class NormalizedCoordinateSpace : VlmCoordinateSpace
{
    /// <summary>The single shared instance; this type carries no per-call state.</summary>
    public static NormalizedCoordinateSpace Instance { get; } = new();

    /// <summary>
    /// Example: (0.5, 0.25) on a 1920x1080 target maps to (960, 270), truncated toward zero.
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)(x * targetWidth), (int)(y * targetHeight));

    public override string BuildPromptSection() => $"""
                                                    {CommonPromptLine}
                                                    * Emit coordinates as normalised floats: 0.0 <= x <= 1.0, 0.0 <= y <= 1.0
                                                    """;
}
