using System.Text.Json.Nodes;

using BridaVan.Configuration;
using BridaVan.Imaging;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// "Save screenshot" — writes the current screen to the run's folder as a PNG, under a
/// name the agent picks. The agent sees every screenshot it takes, but nothing of those
/// glimpses reaches the run's folder unless the test asks for it; this is the tool that
/// asks. Platform-agnostic: it reaches the device under test the way any BridaVan tool
/// does, so one action serves computer, web, Android and iOS runs alike.
/// </summary>
/// <remarks>
/// The folder arrives through <see cref="IRunWorkspaceConsumer"/>, which the tool
/// catalog gives only to tools that implement it — without one the tool says so rather
/// than writing to a place the run cannot see.
/// </remarks>
[StoreTool(
    Id = "save_screenshot",
    Kind = ToolKind.Optional,
    Name = "Save screenshot",
    Icon = "camera",
    Blurb = "Save the current screen as a PNG file in the run's folder.",
    Details = "The agent sees every screenshot it takes, but none of them is kept as a "
        + "file. This saves the current screen of the device under test — computer, web, "
        + "Android or iOS — as a PNG in the run's folder, under a name the agent picks. "
        + "Reach for it when a test should leave evidence behind: a screen to attach to a "
        + "ticket, a state to compare later, or an image another tool reads from disk.")]
public sealed class SaveScreenshotTool : Tool, IRunWorkspaceConsumer
{
    private const string PathArgument = "image_path";
    private const string PngExtension = ".png";

    private readonly Func<CancellationToken, Task<ImageData>> _screenshot;
    private string? _workspace;

    private SaveScreenshotTool(Func<CancellationToken, Task<ImageData>> screenshot)
        : base("save_screenshot", "Save the current screen of the device under test as a PNG file in the run's folder.",
            SaveScreenshotSchema.Create())
        => _screenshot = screenshot;

    public SaveScreenshotTool(ComputerTarget target) : this(target.ScreenshotAsync) { }

    public SaveScreenshotTool(WebTarget target) : this(target.ScreenshotAsync) { }

    public SaveScreenshotTool(AndroidTarget target) : this(target.ScreenshotAsync) { }

    public SaveScreenshotTool(IosTarget target) : this(target.ScreenshotAsync) { }

    public void UseRunWorkspace(string workspace) => _workspace = workspace;

    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        if (_workspace is null)
        {
            return ToolResult.Error("The screenshot could not be saved: this run has no folder to save it in.");
        }

        var requested = input[PathArgument]?.GetValue<string>()?.Trim();
        if (string.IsNullOrEmpty(requested))
        {
            return ToolResult.Error("Give the file's path in 'image_path', e.g. 'login/after_submit'.");
        }

        var root = Path.GetFullPath(_workspace);
        var target = Path.GetFullPath(Path.Combine(root, requested + PngExtension));
        // Same containment rule the results folder holds its screenshots to: a name
        // may not climb out of the folder, since the agent writes it but the author
        // owns the folder.
        if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return ToolResult.Error($"'{requested}' points outside the run's folder; give a path inside it.");
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var screenshot = await _screenshot(cancellationToken).ConfigureAwait(false);
        await screenshot.SaveAsync(target, cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Screenshot saved to {target}.");
    }
}
