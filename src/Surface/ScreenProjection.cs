using BridaVan.Imaging;
using BridaVan.Models;
using BridaVan.Tools.Computer;

namespace BridaVan.Surface;

/// <summary>
/// How a target's coordinates convert between the model frame and the screen: the
/// model's coordinates in its geometry — normalized under a normalized coordinate space,
/// otherwise the target's screenshot dimensions — and the screen's in points.
/// </summary>
public sealed class ScreenProjection(
	int screenWidth, int screenHeight, int modelWidth, int modelHeight, ModelVision vision)
{
	/// <summary>Screen width in points.</summary>
	public int ScreenWidth { get; } = screenWidth;

	/// <summary>Screen height in points.</summary>
	public int ScreenHeight { get; } = screenHeight;

	/// <summary>Width of the model's coordinate geometry.</summary>
	public int ModelWidth { get; } = modelWidth;

	/// <summary>Height of the model's coordinate geometry.</summary>
	public int ModelHeight { get; } = modelHeight;

	/// <summary>
	/// The factor the screen is scaled by to fit the model's geometry: the smaller of
	/// the width and height ratios.
	/// </summary>
	public double Scale => Math.Min(
		(double)ModelWidth / ScreenWidth,
		(double)ModelHeight / ScreenHeight);

	/// <summary>The real screen's coordinates for the model's coordinates in its geometry.</summary>
	public (int X, int Y) ToScreen(double x, double y, bool checkInBounds = true)
	{
		// Normalized spaces use no fit offset, and the bounds check is not applied on this path.
		if (!vision.Coordinates.MapsToScreenshotPixels)
		{
			// Normalized: a share of the real screen's own dimensions, whatever
			// geometry the model's screenshots carried.
			return vision.Coordinates.MapToTarget(x, y, ScreenWidth, ScreenHeight);
		}
		// Screenshot pixels: the model's coordinates lie in its geometry, which holds
		// the screen fitted inside it; map them back onto the screen.
		var (modelX, modelY) = vision.Coordinates.MapToTarget(x, y, ModelWidth, ModelHeight);
		// With a 2560×1440 screen in a 1280×800 frame, model (640, 400) becomes screen (1280,
		// 720).
		return CoordinateScaler.ScaleCoordinates(
			(modelX, modelY), (ScreenWidth, ScreenHeight), (ModelWidth, ModelHeight), inverse: true, checkInBounds);
	}

	/// <summary>
	/// The model's coordinates for screen coordinates: the screen fitted into the model's geometry.
	/// </summary>
	/// <exception cref="SurfaceException">
	/// The coordinates lie outside the model's geometry.
	/// </exception>
	public (int X, int Y) ToModel(int x, int y, bool checkInBounds = true)
	{
		// Forward fit: screen (1280, 720) becomes model (640, 400) in the same example, whatever
		// the coordinate space.
		return CoordinateScaler.ScaleCoordinates(
			(x, y), (ScreenWidth, ScreenHeight), (ModelWidth, ModelHeight), inverse: false, checkInBounds);
	}

	/// <summary>Scales a screenshot into the model's geometry.</summary>
	public ImageData ToModel(ImageData screenshot) => vision.ImageScaler.Scale(screenshot);
}
