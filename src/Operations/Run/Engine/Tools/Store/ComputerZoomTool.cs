using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Imaging;
using BridaVan.Operations.Run.Engine.Imaging;
using BridaVan.Surface;
using BridaVan.Tools;
using Microsoft.Extensions.Logging.Abstractions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.PixelFormats;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Returns a magnified crop of the current screen, with the region given in the screenshot's pixel
/// space and a note telling the agent to keep using screenshot coordinates.
/// </summary>
[StoreTool(
    Id = "computer_zoom",
    Kind = ToolKind.Optional,
    Name = "Screen zoom",
    Icon = "zoom-in",
    Blurb = "Look closely at one part of the screen.",
    Details = "A full-screen screenshot loses detail — small text, a thin icon or a subtle state change can be impossible to judge. This returns a magnified crop of a region, so the agent can confirm what it's actually looking at instead of guessing. Useful for tests that hinge on fine detail: a validation message, a checkbox state, a value in a dense table.")]
public sealed class ComputerZoomTool : Tool
{
    private readonly Func<CancellationToken, Task<ImageData>> _screenshot;
    private readonly Func<ScreenProjection?> _projection;

    private ComputerZoomTool(Func<CancellationToken, Task<ImageData>> screenshot, Func<ScreenProjection?> projection)
        : base("computer_zoom", "Zoom into a region of the current screen: returns that region magnified. Give the region in "
            + "the pixel coordinates of your screenshot.", new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["x"] = JsonSchema.Integer("Left edge of the region, in screenshot pixels."),
                ["y"] = JsonSchema.Integer("Top edge of the region, in screenshot pixels."),
                ["width"] = JsonSchema.Integer("Width of the region, in screenshot pixels."),
                ["height"] = JsonSchema.Integer("Height of the region, in screenshot pixels."),
            },
            ["required"] = new JsonArray("x", "y", "width", "height"),
        })
    {
        _screenshot = screenshot;
        _projection = projection;
    }

    public ComputerZoomTool(BridaVan.Devices.Drivers.AgentOS.ComputerTarget target) : this(target.ScreenshotAsync, () => target.Projection)
    {
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // Missing fields read as 0, so a call with no width or height is refused by the check
        // below.
        var (x, y, width, height) = Region(input);
        if (width <= 0 || height <= 0)
            return ToolResult.Error("width and height must be positive integers.");

        var image = await _screenshot(cancellationToken).ConfigureAwait(false);

        // The region is named in the screenshot's own pixel space, like every other crop she's shown. Map it to screen points
        // first so it crops the right place on a retina capture.
        var projection = _projection();
        var (left, top) = projection?.ToScreen(x, y) ?? (x, y);
        // The far corner is projected separately instead of scaling width and height, so the crop
        // still follows the projection even when the mapping is not a plain scale.
        var (right, bottom) = projection?.ToScreen(x + width, y + height) ?? (x + width, y + height);

        using var source = new MemoryStream(image.PngBytes);
        using var loaded = await Image.LoadAsync<Rgb24>(ImageDecoding.PngAndJpeg, source, cancellationToken).ConfigureAwait(false);

        // A region that runs off the screen is clipped rather than refused — a model estimating a box near an edge often overshoots.
        left = Math.Clamp(left, 0, loaded.Width - 1);
        top = Math.Clamp(top, 0, loaded.Height - 1);
        // Width is held to at least 1 and at most the space left after left; with a width of 4000
        // on a 1920-wide image at left 100, the crop is 1820 wide.
        var cropWidth = Math.Clamp(right - left, 1, loaded.Width - left);
        var cropHeight = Math.Clamp(bottom - top, 1, loaded.Height - top);

        loaded.Mutate(ctx => ctx.Crop(new Rectangle(left, top, cropWidth, cropHeight)));

        using var cropped = new MemoryStream();
        await loaded.SaveAsPngAsync(cropped, cancellationToken).ConfigureAwait(false);
        var zoomed = ImageData.FromBytes(cropped.ToArray());

        var note = new StringBuilder()
            .Append("Region (")
            .Append(x).Append(',').Append(y).Append(") ")
            .Append(width).Append('×').Append(height)
            .Append(" of your screenshot, shown at ")
            .Append(((double)cropWidth / width).ToString("0.#", CultureInfo.InvariantCulture))
            .Append("× magnification. ")
            .Append("For mouse actions keep using screenshot coordinates, not the pixels of this image.")
            .ToString();

        return ToolResult.FromTextAndImage(note, zoomed);
    }

    private static (int X, int Y, int Width, int Height) Region(JsonObject input) => (Int(input, "x"), Int(input, "y"), Int(input, "width"), Int(input, "height"));

    private static int Int(JsonObject input, string name) => input[name]?.GetValue<int>() ?? 0;
}
