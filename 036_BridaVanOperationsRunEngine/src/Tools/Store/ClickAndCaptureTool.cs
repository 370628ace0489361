using System.Text.Json.Nodes;

using BridaVan.Imaging;
using BridaVan.Tools;
using BridaVan.Tools.Android;
using BridaVan.Tools.Computer;
using BridaVan.Tools.Ios;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Clicks at a coordinate, then immediately takes a burst of screenshots at
/// short intervals and returns them all in one tool call.
/// </summary>
/// <remarks>
/// A normal ClickTool + Screenshot sequence costs a model round-trip between
/// the click and the capture. A confirmation or validation message that only
/// shows for a few seconds can vanish in that gap, and the agent sees nothing
/// but a later, empty screen. Grouping the burst inside one tool call closes
/// the round-trip gap to just a sleep, so a short-lived message lands in at
/// least one frame of the burst.
/// </remarks>
[StoreTool(Id = "click_and_capture", Kind = ToolKind.Optional, Name = "Click and capture", Icon = "mouse-pointer-click", Blurb = "Click, then grab a rapid burst of screenshots to catch a fleeting message.", Details = "A normal click-then-screenshot sequence has a model round-trip in between, and a confirmation or toast that only shows for a few seconds can vanish in that gap — the agent never sees it. This clicks (or taps, on mobile) and then captures several screenshots back-to-back in one tool call, the first right after the click, so a short-lived message lands in at least one frame. Reach for it on steps that hinge on a transient message: a save confirmation, a validation toast, a status that flashes and disappears.")]
public sealed class ClickAndCaptureTool : Tool
{
    private const int DefaultScreenshots = 4;
    private const int MinScreenshots = 1;
    private const int MaxScreenshots = 8;
    private const int DefaultIntervalMs = 800;
    private const int MinIntervalMs = 100;
    private const int MaxIntervalMs = 3000;
    private const int MouseMoveDurationMs = 300;

    private readonly Func<int, int, CancellationToken, Task> _click;
    private readonly Func<CancellationToken, Task<ImageData>> _screenshot;

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // Both coordinates must be present; missing ones return an error before anything is
        // clicked.
        if (input["x"] is null || input["y"] is null)
        {
            return ToolResult.Error("x and y are required integer coordinates.");
        }

        int x = input["x"]!.GetValue<int>();
        int y = input["y"]!.GetValue<int>();
        // Out-of-range counts are clamped rather than rejected: 0 becomes 1 and 20 becomes 8.
        int screenshots = Math.Clamp(input["screenshots"]?.GetValue<int>() ?? DefaultScreenshots, MinScreenshots, MaxScreenshots);
        // Clamped to 100..3000 ms, so a zero or negative interval still waits 100 ms between
        // frames.
        int intervalMs = Math.Clamp(input["interval_ms"]?.GetValue<int>() ?? DefaultIntervalMs, MinIntervalMs, MaxIntervalMs);

        // The click is awaited before any capture, so every frame shows the screen after the
        // click.
        await _click(x, y, cancellationToken).ConfigureAwait(false);

        // All frames are collected before building the result; cancellation during the burst
        // throws and discards them.
        var images = new List<ImageData>(screenshots);
        for (int i = 0; i < screenshots; i++)
        {
            if (i > 0)
            {
                // No delay before the first capture, so frame 0 lands right after the click; the
                // burst spans (screenshots - 1) * intervalMs, e.g. 4 frames at 800 ms cover about
                // 2.4 s, at most 8 at 3000 ms covers 21 s.
                await Task.Delay(intervalMs, cancellationToken).ConfigureAwait(false);
            }
            images.Add(await _screenshot(cancellationToken).ConfigureAwait(false));
        }

        // The text block goes first so the model reads the instructions before the images, which
        // follow in capture order.
        var content = new List<Messages.ContentBlock>
        {
            new Messages.TextBlock
            {
                Text = $"Clicked at ({x}, {y}) and captured {screenshots} screenshot(s) at ~{intervalMs} ms " +
                    "intervals, the first immediately after the click. Inspect ALL screenshots for the " +
                    "expected short-lived message — it may only be visible in one of them."
            }
        };
        foreach (ImageData image in images)
        {
            content.AddRange(ToolResult.FromImage(image).Content);
        }
        return new ToolResult { Content = content };
    }
}
