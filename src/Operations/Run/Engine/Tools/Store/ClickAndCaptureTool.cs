using System.Text.Json.Nodes;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Operations.Run.Engine;
using BridaVan.Tools;
using BridaVan.Tools.Computer;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

[StoreTool(Id = "click_and_capture", Kind = ToolKind.Optional, Name = "Click and capture", Icon = "mouse-pointer-click",
	Blurb = "Click, then grab a rapid burst of screenshots to catch a fleeting message.",
	Details = "A normal click-then-screenshot sequence has a model round-trip in between, and a confirmation or toast that only shows for a few seconds can vanish in that gap — the agent never sees it. This clicks (or taps, on mobile) and then captures several screenshots back-to-back in one tool call, the first right after the click, so a short-lived message lands in at least one frame. Reach for it on steps that hinge on a transient message: a save confirmation, a validation toast, a status that flashes and disappears.")]
public sealed class ClickAndCaptureTool : Tool
{
	/// <summary>
	/// With the defaults, 4 frames 800 ms apart span about 2.4 s after the click (3 gaps), plus the
	/// time each capture takes.
	/// </summary>
	private const int DefaultScreenshots = 4;
	private const int MinScreenshots = 1;
	private const int MaxScreenshots = 8;
	private const int DefaultIntervalMs = 800;
	private const int MinIntervalMs = 100;
	private const int MaxIntervalMs = 3000;
	private const int MouseMoveDurationMs = 300;

	private readonly Func<int, int, CancellationToken, Task> _click;
	private readonly Func<CancellationToken, Task<ImageData>> _screenshot;

	private ClickAndCaptureTool(Func<int, int, CancellationToken, Task> click, Func<CancellationToken, Task<ImageData>> screenshot)
		: base("click_and_capture", "Click (or tap) at x, y and then take several screenshots in quick succession, the first "
			+ "right after the click — to catch a message that shows only briefly.", new JsonObject
		{
			["type"] = "object",
			["properties"] = new JsonObject
			{
				["x"] = JsonSchema.Integer("X coordinate of the click."),
				["y"] = JsonSchema.Integer("Y coordinate of the click."),
				["screenshots"] = JsonSchema.Integer($"How many screenshots to take, {MinScreenshots} to {MaxScreenshots}. Default {DefaultScreenshots}."),
				["interval_ms"] = JsonSchema.Integer($"Milliseconds between screenshots, {MinIntervalMs} to {MaxIntervalMs}. Default {DefaultIntervalMs}."),
			},
			["required"] = new JsonArray("x", "y"),
		})
	{
		_click = click;
		_screenshot = screenshot;
	}

	// A computer or a browser moves the mouse there first and then clicks; a phone taps.
	public ClickAndCaptureTool(ComputerTarget target) : this(async (x, y, ct) =>
	{
		await target.MouseMoveAsync(x, y, MouseMoveDurationMs, ct).ConfigureAwait(false);
		await target.ClickAsync(cancellationToken: ct).ConfigureAwait(false);
	}, target.ScreenshotAsync) { }

	public ClickAndCaptureTool(WebTarget target) : this(async (x, y, ct) =>
	{
		await target.MouseMoveAsync(x, y, MouseMoveDurationMs, ct).ConfigureAwait(false);
		await target.ClickAsync(cancellationToken: ct).ConfigureAwait(false);
	}, target.ScreenshotAsync) { }

	public ClickAndCaptureTool(AndroidTarget target) : this(target.TapAsync, target.ScreenshotAsync) { }

	public ClickAndCaptureTool(IosTarget target) : this(target.TapAsync, target.ScreenshotAsync) { }

	public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
	{
		if (input["x"] is null || input["y"] is null)
		{
			return ToolResult.Error("x and y are required integer coordinates.");
		}

		int x = input["x"]!.GetValue<int>();
		int y = input["y"]!.GetValue<int>();
		// Out-of-range requests are pulled into range, not rejected. For example, 20 screenshots
		// becomes 8 and interval_ms 50 becomes 100.
		int screenshots = Math.Clamp(input["screenshots"]?.GetValue<int>() ?? DefaultScreenshots, MinScreenshots, MaxScreenshots);
		int intervalMs = Math.Clamp(input["interval_ms"]?.GetValue<int>() ?? DefaultIntervalMs, MinIntervalMs, MaxIntervalMs);

		await _click(x, y, cancellationToken).ConfigureAwait(false);

		List<ImageData> images = new(screenshots);
		for (int i = 0; i < screenshots; i++)
		{
			// There is no wait before the first frame, so it is taken as soon as the click
			// returns. That is when a toast is most likely to still be showing.
			if (i > 0)
			{
				await Task.Delay(intervalMs, cancellationToken).ConfigureAwait(false);
			}
			images.Add(await _screenshot(cancellationToken).ConfigureAwait(false));
		}

		List<ContentBlock> content =
		[
			new TextBlock
			{
				Text = $"Clicked at ({x}, {y}) and captured {screenshots} screenshot(s) at ~{intervalMs} ms "
					+ "intervals, the first immediately after the click. Inspect ALL screenshots for the expected short-lived message — it may only be visible in one of them.",
			},
		];
		// Images follow the text block in capture order, so the model can tell which frame came
		// first.
		foreach (ImageData image in images)
		{
			content.AddRange(ToolResult.FromImage(image).Content);
		}
		return new ToolResult { Content = content };
	}
}
