using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Computer;

namespace BridaVan.Operations.Run.Engine.Tools;

public sealed class ComputerSaveScreenshotTool : Tool
{
    private readonly IAgentOs _agentOs;
    private readonly string _baseDir;

    public ComputerSaveScreenshotTool(IAgentOs agentOs, string baseDir)
        : base(
            ToolNaming.Unique("save_screenshot_tool"),
            "Saves a screenshot of the currently active computer screen to disk as a PNG image file. The screenshot is captured from the currently active display. The directory structure for the specified path will be created automatically if it doesn't exist. The PNG extension is automatically appended to the provided path.",
            SaveScreenshotSchema.Create())
    {
        _agentOs = agentOs;
        _baseDir = baseDir;
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        // A missing key or a JSON null throws here. A non-string value makes GetValue throw as
        // well.
        var imagePath = input["image_path"]?.GetValue<string>()
                        ?? throw new ArgumentException("save_screenshot_tool requires an 'image_path' argument.");
        var absoluteImagePath = ResolveImagePath(imagePath);

        Directory.CreateDirectory(Path.GetDirectoryName(absoluteImagePath)!);
        var image = await _agentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
        await image.SaveAsync(absoluteImagePath, cancellationToken).ConfigureAwait(false);
        return ToolResult.FromText($"Screenshot of the current computer screen saved to {absoluteImagePath}.");
    }

    private string ResolveImagePath(string imagePath)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
        // ".png" is appended before resolving, so the extension is part of the checked path. A
        // rooted image_path makes Path.Combine drop the base directory.
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, imagePath + ".png"));
        var relative = Path.GetRelativePath(baseDir, fullPath);
        // Anything resolving outside the base is rejected. With base C:\out, "..\x" gives
        // C:\x.png, whose relative path is "..\x.png". A path on another drive leaves the relative
        // path rooted.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            throw new ArgumentException("save_screenshot_tool requires 'image_path' to stay within the base directory.");
        return fullPath;
    }
}
