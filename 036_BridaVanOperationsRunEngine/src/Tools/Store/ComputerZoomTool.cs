using System.Text.Json.Nodes;
using BridaVan.Imaging;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Image = SixLabors.ImageSharp.Image;
namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Store tool that crops one region of the screen, so the agent can look closely at a detail
/// a whole-screen screenshot leaves to a guess: a validation message, a checkbox state, a
/// value in a dense table.
///
/// <para>
/// The crop is cut from a fresh screenshot of the controlled machine, taken at the time of
/// the call; the requested region is clamped to the screen and returned as a PNG together
/// with the region actually used.
/// </para>
/// </summary>
[StoreTool(Id = "computer_zoom", Kind = ToolKind.Optional, Name = "Screen zoom",
    Icon = "zoom-in",
    Blurb = "Look closely at one part of the screen.",
    Details =
        "A full-screen screenshot loses detail — small text, a thin icon or a subtle state change can be " +
        "impossible to judge. This returns a magnified crop of a region, so the agent can confirm what it's " +
        "actually looking at instead of guessing. Useful for tests that hinge on fine detail: a validation " +
        "message, a checkbox state, a value in a dense table.")]
public sealed class ComputerZoomTool : Tool
{
    private readonly IAgentOs _agentOs;

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var (x, y, width, height) = Region(input);
        // Missing coordinates default to 0, so omitting width or height is rejected here rather
        // than producing an empty crop.
        if (width <= 0 || height <= 0)
            return ToolResult.Error("width and height must be positive integers.");

        var screenshot = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        using var ms = new MemoryStream(screenshot.PngBytes);
        using var image = await Image.LoadAsync<Rgb24>(Imaging.ImageDecoding.PngAndJpeg, ms, cancellationToken).ConfigureAwait(false);

        // The origin is clamped into the image, and the size is then cut to what remains. For
        // example, x=1900 with width=100 on a 1920-wide screen gives width 20.
        x = Math.Clamp(x, 0, image.Width - 1);
        y = Math.Clamp(y, 0, image.Height - 1);
        width = Math.Min(width, image.Width - x);
        height = Math.Min(height, image.Height - y);

        // After clamping, the rectangle is at least 1×1 and lies wholly inside the image, which
        // Crop requires.
        image.Mutate(ctx => ctx.Crop(new Rectangle(x, y, width, height)));

        using var outMs = new MemoryStream();
        await image.SaveAsPngAsync(outMs, cancellationToken);

        // The text reports the clamped region actually used, so the agent can tell when its
        // request was trimmed.
        return ToolResult.FromTextAndImage(
            $"Region ({x},{y}) {width}×{height}px on a {screenshot.Width}×{screenshot.Height}px screen.",
            ImageData.FromBytes(outMs.ToArray()));
    }

    private static (int X, int Y, int Width, int Height) Region(JsonObject input) =>
        (Int(input, "x"), Int(input, "y"), Int(input, "width"), Int(input, "height"));

    /// <summary>
    /// GetValue&lt;int&gt; throws if the value is not an integer, for example a fractional number.
    /// </summary>
    private static int Int(JsonObject input, string name) => input[name]?.GetValue<int>() ?? 0;
}
