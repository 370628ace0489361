using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Surface;

namespace BridaVan.Tools.Computer;

/// <summary>
/// Projects coordinates between geometries: the model frame, the screenshot pixel
/// space, and the device screen.
/// </summary>
/// <param name="coordinateSpace">The geometry the model indicates coordinates in.</param>
/// <param name="imageScaler">Resizes the screenshot sent to the model; its output size is the model frame.</param>
/// <param name="fetchRealResolution">Reports the device screen resolution.</param>
/// <param name="takeScreenshot">Screenshots the device to learn the model frame.</param>
public sealed class CoordinateScaler(
	VlmCoordinateSpace coordinateSpace,
	IImageScaler imageScaler,
	Func<CancellationToken, Task<(int Width, int Height)>> fetchRealResolution,
	Func<CancellationToken, Task> takeScreenshot
)
{
	/// <summary>
	/// Shared by every projection this scaler builds, so screenshots and coordinates use the same
	/// coordinate space and image scaler.
	/// </summary>
	private readonly ModelVision _vision = new(coordinateSpace, imageScaler);

	/// <summary>The geometry the model indicates coordinates in.</summary>
	public (int Width, int Height)? TargetResolution { get; set; }

	/// <summary>The device screen resolution.</summary>
	public (int Width, int Height)? RealScreenResolution { get; set; }

	/// <summary>
	/// Projection between the real screen and the model frame, or <c>null</c>
	/// before the first screenshot reveals the model frame.
	/// </summary>
	public ScreenProjection? Projection =>
		RealScreenResolution is var (screenWidth, screenHeight)
		&& TargetResolution is var (modelWidth, modelHeight)
			? new ScreenProjection(
				screenWidth,
				screenHeight,
				modelWidth,
				modelHeight,
				_vision)
			: null;

	/// <summary>Scales a screenshot and records this device's model frame.</summary>
	public ImageData ScaleScreenshot(ImageData screenshot)
	{
		// The real resolution is taken from the screenshot's pixel size, replacing any value
		// fetched earlier.
		RealScreenResolution = (screenshot.Width, screenshot.Height);
		var image = _vision.ImageScaler.Scale(screenshot);
		// The model frame is whatever size the scaler produced, not a fixed setting.
		TargetResolution = (image.Width, image.Height);
		return image;
	}

	/// <summary>
	/// Scales coordinates between geometries: the model frame and screen when
	/// <paramref name="fromAgent"/> is <c>true</c>, the reverse otherwise.
	/// </summary>
	/// <returns>The screen coordinates when <paramref name="fromAgent"/> is <c>true</c>, model coordinates otherwise.</returns>
	/// <exception cref="SurfaceException">Thrown when the model's target resolution is unknown.</exception>
	public async Task<(int X, int Y)> ScaleCoordinatesAsync(
		double x,
		double y,
		bool fromAgent = true,
		bool checkCoordinatesInBounds = true,
		CancellationToken cancellationToken = default)
	{
		// The device resolution is fetched only while none is known; after that the stored value
		// is reused.
		RealScreenResolution ??= await fetchRealResolution(cancellationToken).ConfigureAwait(false);
		// The screenshot is relied on to set TargetResolution; if it does not, Projection stays
		// null and the throw below follows.
		if (TargetResolution is null)
		{
			// Take a screenshot to learn the model frame.
			await takeScreenshot(cancellationToken).ConfigureAwait(false);
		}
		var projection = Projection
			?? throw new SurfaceException("Could not determine the model's target resolution.");
		// Model-bound coordinates are truncated to whole screen points before mapping.
		return fromAgent
			? projection.ToScreen(x, y, checkCoordinatesInBounds)
			: projection.ToModel((int)x, (int)y, checkCoordinatesInBounds);
	}

	/// <summary>
	/// Scales coordinates to fit the target size.
	/// </summary>
	/// <param name="inverse">When <c>true</c>, converts target coordinates back to original; otherwise original to target.</param>
	/// <exception cref="SurfaceException">Thrown when coordinates are outside the given bounds.</exception>
	internal static (int X, int Y) ScaleCoordinates(
		(double X, double Y) coordinates,
		(int Width, int Height) originalSize,
		(int Width, int Height) targetSize,
		bool inverse,
		bool checkCoordinatesInBounds = true)
	{
		// For a 2560×1440 screen in a 1280×800 frame the factor is 0.5 and the fitted size
		// 1280×720.
		var (scalingFactor, fittedSize) = CalculateScalingForFit(originalSize, targetSize);
		// Offset is applicable on which ever side has resized to fit
		(int WidthOffset, int HeightOffset) offset = ((targetSize.Width - fittedSize.Width) / 2, (targetSize.Height - fittedSize.Height) / 2);
		// Forward, screen (1280, 720) maps to (640, 400); inverse, (640, 400) maps back to (1280,
		// 720).
		var scaled = ScaleWithOffset(coordinates, offset, scalingFactor, inverse);
		// Bounds are those of the destination: the original size when inverse, the target size
		// otherwise.
		if (checkCoordinatesInBounds && !InBounds(scaled, inverse ? originalSize : targetSize))
		{
			// Inverse failures name the part of the screenshot the screen occupies, since the
			// model sees that area.
			throw new SurfaceException(inverse
				? OutsideTheScreenshot(coordinates, targetSize, offset, fittedSize)
				: $"Coordinates {scaled.X}, {scaled.Y} are out of bounds");
		}
		return scaled;
	}

	/// <summary>
	/// Calculates the scaling to fit one geometry inside another, preserving aspect ratio.
	/// </summary>
	/// <param name="original">The source geometry.</param>
	/// <param name="target">The geometry to fit it inside.</param>
	/// <returns>The uniform scaling factor and the size of <paramref name="original"/> once scaled by that factor.</returns>
	/// <exception cref="ArgumentException"><paramref name="original"/> or <paramref name="target"/> is not a positive geometry.</exception>
	private static (double Factor, (int Width, int Height) FittedSize) CalculateScalingForFit(
		(int Width, int Height) original,
		(int Width, int Height) target)
	{
		// Also keeps the ratios and factors below from dividing by zero.
		if (original.Width <= 0 || original.Height <= 0 || target.Width <= 0 || target.Height <= 0)
		{
			throw new ArgumentException("Image dimensions must be positive.");
		}
		var aspectRatio = (double)original.Width / original.Height;

		// A 1000×1000 original in 1280×800 is height-limited: factor 0.8, fitted 800×800, offset
		// (240, 0).
		if ((double)target.Width / target.Height > aspectRatio)
		{
			// Height is the limiting dimension: fill its full height, adjust width
			var factor = (double)target.Height / original.Height;
			// Math.Max keeps an extreme aspect ratio from fitting to zero: 10000×1 into 100×100
			// gives height 1, not 0.
			return (factor, (Math.Max(1, (int)(original.Width * factor)), target.Height));
		}
		else
		{
			// Width is the limiting dimension: fill its full width, adjust height
			var factor = (double)target.Width / original.Width;
			return (factor, (target.Width, Math.Max(1, (int)(original.Height * factor))));
		}
	}

	/// <summary>Applies a uniform factor and offset, truncating the result.</summary>
	private static (int X, int Y) ScaleWithOffset(
		(double X, double Y) coordinates,
		(int WidthOffset, int HeightOffset) offset,
		double factor,
		bool inverse)
	{
		if (inverse)
		{
			// Casting truncates toward zero, so a result between -1 and 0 becomes 0.
			return (
				(int)((coordinates.X - offset.WidthOffset) / factor),
				(int)((coordinates.Y - offset.HeightOffset) / factor)
			);
		}
		return (
			(int)((coordinates.X * factor) + offset.WidthOffset),
			(int)((coordinates.Y * factor) + offset.HeightOffset)
		);
	}

	/// <summary>Describes an inverse-mapping failure, naming the screenshot footprint.</summary>
	private static string OutsideTheScreenshot(
		(double X, double Y) coordinates,
		(int Width, int Height) screenshot,
		(int WidthOffset, int HeightOffset) offset,
		(int Width, int Height) fitted) =>
		$"Coordinates {(int)coordinates.X}, {(int)coordinates.Y}"
		+ (offset is not (0, 0) ? $" are outside the screen, which spans ({offset.WidthOffset},{offset.HeightOffset}) to "
			+ $"({offset.WidthOffset + fitted.Width},{offset.HeightOffset + fitted.Height}) in the {screenshot.Width}×{screenshot.Height} screenshot" :
			$" are outside the {screenshot.Width}×{screenshot.Height} screenshot"
	);

	/// <summary>True when the coordinates lie within bounds, on or between the top-left and bottom-right points.</summary>
	private static bool InBounds((int X, int Y) coordinates, (int Width, int Height) bounds) =>
		coordinates.X >= 0
		&& coordinates.Y >= 0
		&& coordinates.X <= bounds.Width
		&& coordinates.Y <= bounds.Height;
}
