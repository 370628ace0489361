namespace BridaVan.Models;

/// <summary>
/// Base for turning model-emitted coordinates into target pixels. BuildPromptSection tells the
/// model which space to emit, so both members must describe the same space.
/// </summary>
public abstract class VlmCoordinateSpace
{
    private protected const string CommonPromptLine = "* Coordinate origin is the top-left corner (0, 0)";

    public abstract (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight);

    public abstract string BuildPromptSection();

    public virtual bool MapsToScreenshotPixels => false;
}

public sealed class PixelCoordinateSpace : VlmCoordinateSpace
{
    public static PixelCoordinateSpace Instance { get; } = new();

    public override bool MapsToScreenshotPixels => true;

    /// <summary>
    /// Coordinates are already screenshot pixels, so the target size is ignored and fractions are
    /// truncated.
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)x, (int)y);

    public override string BuildPromptSection()
        => CommonPromptLine + "\n* Coordinates are in pixel space matching the screenshot dimensions";
}

public sealed class ScaledCoordinateSpace : VlmCoordinateSpace
{
    public int Width { get; }
    public int Height { get; }

    public ScaledCoordinateSpace(int width, int height)
    {
        // A zero width or height would divide by zero in MapToTarget.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Example: on a 1000x1000 grid with a 1920-wide target, x = 500 gives 500 * 1920 / 1000 = 960.
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)(x * targetWidth / Width), (int)(y * targetHeight / Height));

    public override string BuildPromptSection()
        => CommonPromptLine + $"\n* Emit coordinates in a {Width}x{Height} normalised grid: 0 <= x < {Width}, 0 <= y < {Height}";
}

public sealed class NormalizedCoordinateSpace : VlmCoordinateSpace
{
    public static NormalizedCoordinateSpace Instance { get; } = new();

    /// <summary>
    /// Example: x = 0.5 on a 1920-wide target gives 960, and x = 1.0 gives 1920.
    /// </summary>
    public override (int X, int Y) MapToTarget(double x, double y, int targetWidth, int targetHeight)
        => ((int)(x * targetWidth), (int)(y * targetHeight));

    public override string BuildPromptSection()
        => CommonPromptLine + "\n* Emit coordinates as normalised floats: 0.0 <= x <= 1.0, 0.0 <= y <= 1.0";
}
