using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Android;

namespace BridaVan.Operations.Run.Engine.Tools;

public sealed class AndroidSaveScreenshotTool : Tool
{
    private readonly IAndroidAgentOs _agentOs;
    private readonly string _baseDir;

    public AndroidSaveScreenshotTool(IAndroidAgentOs agentOs, string baseDir)
        : base(
            ToolNaming.Unique("save_screenshot_tool"),
            "Saves a screenshot of the currently connected Android device screen to disk as a PNG image file. The screenshot is captured from the currently active display. The directory structure for the specified path will be created automatically if it doesn't exist. The PNG extension is automatically appended to the provided path.",
            SaveScreenshotSchema.Create())
    {
        _agentOs = agentOs;
        _baseDir = baseDir;
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var imagePath = input["image_path"]?.GetValue<string>()
                        ?? throw new ArgumentException("save_screenshot_tool requires an 'image_path' argument.");
        var absoluteImagePath = ResolveImagePath(imagePath);

        // The directory is created before capturing, so an unusable path fails before the device
        // is asked for a screenshot.
        Directory.CreateDirectory(Path.GetDirectoryName(absoluteImagePath)!);
        var image = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        await image.SaveAsync(absoluteImagePath, cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Screenshot of the current Android device screen saved to {absoluteImagePath}.");
    }

    private string ResolveImagePath(string imagePath)
    {
        // A null or empty base directory means the current working directory.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, imagePath + ".png"));
        var relative = Path.GetRelativePath(baseDir, fullPath);
        // Rejects any result outside the base directory. With base /out, "a/../../x" becomes
        // /x.png, whose relative path is "../x.png". A rooted image_path replaces the base in
        // Path.Combine, and on another drive the relative path stays rooted.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new ArgumentException("save_screenshot_tool requires 'image_path' to stay within the base directory.");
        return fullPath;
    }
}
