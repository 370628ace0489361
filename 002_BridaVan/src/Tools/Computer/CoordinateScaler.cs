using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Imaging;
using BridaVan.Models;

namespace BridaVan.Tools.Computer
{
    /// <summary>
    ///     Stateful helper that reconciles two-way coordinate mapping between the
    ///     model's target (scaled screenshot) resolution and the computer's real
    ///     screen resolution.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         The scaler tracks the resolution of the most recently captured
    ///         (scaled) screenshot (<see cref="TargetResolution" />) and the real
    ///         screen resolution (<see cref="RealScreenResolution" />), so a
    ///         coordinate produced by the model in the scaled image can be
    ///         converted to real screen coordinates and vice versa.
    ///     </para>
    /// </remarks>
    internal sealed class CoordinateScaler
    {
        /// <summary>
        /// Decides whether model coordinates refer to the screenshot pixels or map straight to the
        /// screen.
        /// </summary>
        private readonly VlmCoordinateSpace _coordinateSpace;
        private readonly IImageScaler _imageScaler;
        private readonly Func<CancellationToken, Task<(int Width, int Height)>> _fetchRealResolution;
        /// <summary>
        /// Expected to call ScaleScreenshot, which is the only shown place that sets
        /// TargetResolution.
        /// </summary>
        private readonly Func<CancellationToken, Task> _takeScreenshot;

        public CoordinateScaler(
            VlmCoordinateSpace coordinateSpace,
            IImageScaler imageScaler,
            Func<CancellationToken, Task<(int Width, int Height)>> fetchRealResolution,
            Func<CancellationToken, Task> takeScreenshot)
        {
            _coordinateSpace = coordinateSpace;
            _imageScaler = imageScaler;
            _fetchRealResolution = fetchRealResolution;
            _takeScreenshot = takeScreenshot;
        }

        /// <summary>
        ///     The resolution of the most recently captured target (scaled) screenshot.
        /// </summary>
        public (int Width, int Height)? TargetResolution { get; set; }

        /// <summary>
        ///     The real screen resolution of the target computer.
        /// </summary>
        public (int Width, int Height)? RealScreenResolution { get; set; }

        /// <summary>
        ///     Scales a captured screenshot down to the image scaler's target resolution,
        ///     updating <see cref="RealScreenResolution" /> and <see cref="TargetResolution" />.
        /// </summary>
        public ImageData ScaleScreenshot(ImageData screenshot)
        {
            // The unscaled screenshot size is taken as the real screen resolution, replacing any
            // fetched value.
            RealScreenResolution = (screenshot.Width, screenshot.Height);
            ImageData scaled = _imageScaler.Scale(screenshot);
            // Set from the scaled output, so it always matches the image the model was last shown.
            TargetResolution = (scaled.Width, scaled.Height);
            return scaled;
        }

        /// <summary>
        ///     Scales coordinates between the model's target resolution and the real
        ///     screen resolution. If needed, the real screen resolution and/or the
        ///     target resolution are first determined.
        /// </summary>
        public async Task<(int X, int Y)> ScaleCoordinatesAsync(
            double x,
            double y,
            bool fromAgent = true,
            bool checkCoordinatesInBounds = true,
            CancellationToken cancellationToken = default)
        {
            (int Width, int Height) realResolution;
            // The real resolution is fetched only once, then kept until ScaleScreenshot overwrites
            // it.
            if (RealScreenResolution == null)
            {
                realResolution = await _fetchRealResolution(cancellationToken).ConfigureAwait(false);
                RealScreenResolution = realResolution;
            }

            if (TargetResolution == null)
            {
                // Taking a screenshot is expected to set TargetResolution through ScaleScreenshot.
                await _takeScreenshot(cancellationToken).ConfigureAwait(false);
            }

            // Checked again because the screenshot callback may not have set it.
            if (TargetResolution == null)
            {
                throw new AgentOsException("Could not determine the model's target resolution.");
            }

            (int Width, int Height) targetResolution = TargetResolution.Value;
            realResolution = RealScreenResolution.Value;
            if (fromAgent)
            {
                // Model coordinates are first resolved against the scaled image, then scaled back
                // up to the real screen.
                if (_coordinateSpace.MapsToScreenshotPixels)
                {
                    // The model targeted the scaled screenshot itself: leave the
                    // scaled image and map its pixels onto the real screen.
                    (int X, int Y) screenshotPoint =
                        _coordinateSpace.MapToTarget(x, y, targetResolution.Width, targetResolution.Height);
                    return ScaleCoordinates(
                        (screenshotPoint.X, screenshotPoint.Y),
                        realResolution,
                        targetResolution,
                        inverse: true,
                        checkCoordinatesInBounds
                    );
                }

                // Here the coordinate space maps straight to real screen pixels, so no screenshot
                // scaling is applied and no bounds check runs.
                return _coordinateSpace.MapToTarget(x, y, realResolution.Width, realResolution.Height);
            }
            // Screen to model direction. Fractional input is truncated toward zero before scaling.
            return ScaleCoordinates(
                ((int)x, (int)y),
                realResolution,
                targetResolution,
                inverse: false,
                checkCoordinatesInBounds
            );
        }

        /// <summary>
        ///     Scales coordinates between an original size and a target size, preserving the aspect ratio.
        /// </summary>
        /// <param name="coordinates">(x, y) coordinates to be scaled</param>
        /// <param name="originalSize">(width, height) size of coordinates</param>
        /// <param name="targetSize">(width, height) size of the target picture</param>
        /// <param name="inverse">
        ///     If true, scale coordinates from the target size to the original size,
        ///     otherwise scale coordinates from the original size to the target size.
        /// </param>
        /// <param name="checkCoordinatesInBounds">
        ///     If true, check if the coordinates are within the bounds of the target size.
        /// </param>
        /// <returns>The scaled coordinates (x, y) as a tuple of integers.</returns>
        /// <exception cref="AgentOsException">If the coordinates are out of bounds of the image size.</exception>
        internal static (int X, int Y) ScaleCoordinates(
            (double X, double Y) coordinates,
            (int Width, int Height) originalSize,
            (int Width, int Height) targetSize,
            bool inverse,
            bool checkCoordinatesInBounds = true)
        {
            (double factor, (int, int) newSize) = CalculateScalingForFit(originalSize, targetSize);
            (int, int) offset = ((targetSize.Width - newSize.Item1) / 2, (targetSize.Height - newSize.Item2) / 2);
            (int x, int y) = ScaleWithOffset(coordinates, offset, factor, inverse);

            // The check uses the size of whichever space the result lands in: the original size
            // when inverse is true, the target size otherwise.
            if (checkCoordinatesInBounds)
            {
                CheckCoordinatesInBounds(
                    (x, y),
                    inverse
                        ? (originalSize.Width, originalSize.Height)
                        : (targetSize.Width, targetSize.Height)
                );
            }

            return (x, y);
        }

        /// <summary>
        /// Fits original into target while keeping the aspect ratio. Example: 1920x1080 into
        /// 1280x800 is limited by width, factor 0.6667, new size 1280x720, which leaves a vertical
        /// offset of 40.
        /// </summary>
        private static (double Factor, (int, int) NewSize) CalculateScalingForFit(
            (int, int) original,
            (int, int) target)
        {
            // Zero or negative sizes would divide by zero below, so they are rejected here.
            if (original.Item1 <= 0 || original.Item2 <= 0 || target.Item1 <= 0 || target.Item2 <= 0)
            {
                throw new ArgumentException("Image dimensions must be positive.");
            }

            double aspectRatio = (double)original.Item1 / original.Item2;
            double scalingFactor;

            if ((double)target.Item1 / target.Item2 > aspectRatio)
            {
                // Limited by height
                scalingFactor = (double)target.Item2 / original.Item2;
                // Math.Max keeps the fitted side at least 1 pixel for very narrow originals.
                return (scalingFactor, (Math.Max(1, (int)(original.Item1 * scalingFactor)), target.Item2));
            }
            else
            {
                // Limited by width
                scalingFactor = (double)target.Item1 / original.Item1;
                return (scalingFactor, (target.Item1, Math.Max(1, (int)(original.Item2 * scalingFactor))));
            }
        }

        private static (int X, int Y) ScaleWithOffset(
            (double X, double Y) coordinates,
            (int X, int Y) offset,
            double factor,
            bool inverse)
        {
            if (inverse)
            {
                // Removes the letterbox offset and then divides. Example: y 400 with offset 40 and
                // factor 0.6667 gives 540. Results are truncated toward zero.
                return ((int)((coordinates.X - offset.X) / factor), (int)((coordinates.Y - offset.Y) / factor));
            }

            // Example: x 960 with factor 0.6667 and offset 0 gives 640.
            return ((int)(coordinates.X * factor + offset.X), (int)(coordinates.Y * factor + offset.Y));
        }

        private static void CheckCoordinatesInBounds(
            (int X, int Y) coordinates,
            (int Width, int Height) bounds)
        {
            // The upper bound is inclusive, so x equal to the width passes even though the last
            // pixel is width minus 1.
            if (coordinates.X < 0
                || coordinates.Y < 0
                || coordinates.X > bounds.Width
                || coordinates.Y > bounds.Height)
            {
                throw new AgentOsException($"Coordinates {coordinates.X}, {coordinates.Y} are out of bounds");
            }
        }
    }
}
