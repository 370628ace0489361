using System.Text.Json.Nodes;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Saves a screenshot of the current web page to a file.
/// </summary>
public sealed class WebSaveScreenshotTool : WebBaseTool
{
    private readonly string _baseDir;

    /// <inheritdoc />
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        string imagePath = input["image_path"]!.GetValue<string>();
        // An empty base directory means the process's working directory.
        string baseDirectory = Path.GetFullPath(string.IsNullOrEmpty(_baseDir) ? "." : _baseDir);
        // The extension is always added, so a caller cannot choose the file type; GetFullPath
        // resolves any ".." before the check below.
        string absoluteImagePath = Path.GetFullPath(Path.Combine(baseDirectory, imagePath + ".png"));

        // The relative path from the base shows whether the result escapes it: "..", a leading
        // "../" or a rooted path, as on another drive, all mean outside.
        if (!IsInside(baseDirectory, absoluteImagePath))
        {
            return ToolResult.Error("'image_path' must be a path inside " + baseDirectory + ".");
        }

        string? directory = Path.GetDirectoryName(absoluteImagePath);

        // A path whose directory name is empty or null, such as a bare root, needs no directory
        // created.
        if (directory is { Length: > 0 })
        {
            // Missing folders in the path are created so that a nested name like "run1/step3" can
            // be saved.
            Directory.CreateDirectory(directory);
        }

        BridaVan.Imaging.ImageData screenshot = await AgentOs.ScreenshotAsync(cancellationToken)
            .ConfigureAwait(false);
        await screenshot.SaveAsync(absoluteImagePath, cancellationToken).ConfigureAwait(false);

        return "Screenshot of the current web page saved to " + absoluteImagePath + ".";
    }

    private static bool IsInside(string baseDirectory, string path)
    {
        string relative = Path.GetRelativePath(baseDirectory, path);

        return relative != ".." &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
            !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal) &&
            !Path.IsPathRooted(relative);
    }
}
