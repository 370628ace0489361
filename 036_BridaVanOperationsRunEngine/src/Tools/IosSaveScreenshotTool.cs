using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Ios;

namespace BridaVan.Operations.Run.Engine.Tools;

public sealed class IosSaveScreenshotTool : Tool
{
    private readonly IIosAgentOs _agentOs;
    private readonly string _baseDir;

    public IosSaveScreenshotTool(IIosAgentOs agentOs, string baseDir)
        : base(
            ToolNaming.Unique("save_screenshot_tool"),
            "Saves a screenshot of the currently connected iOS simulator screen to disk as a PNG image file. The directory structure for the specified path will be created automatically if it doesn't exist. The PNG extension is automatically appended to the provided path.",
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

        // This runs before the screenshot, so a directory that cannot be created fails the call
        // without a capture.
        Directory.CreateDirectory(Path.GetDirectoryName(absoluteImagePath)!);
        var image = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        await image.SaveAsync(absoluteImagePath, cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Screenshot of the current iOS simulator screen saved to {absoluteImagePath}.");
    }

    private string ResolveImagePath(string imagePath)
    {
        // A null or empty _baseDir falls back to the current working directory, resolved anew on
        // each call.
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, imagePath + ".png"));
        var relative = Path.GetRelativePath(baseDir, fullPath);
        // Covers the parent itself (".."), anything under it, and a rooted result. With base /out,
        // "../x" resolves to /x.png and is rejected.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new ArgumentException("save_screenshot_tool requires 'image_path' to stay within the base directory.");
        return fullPath;
    }
}
