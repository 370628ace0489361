using System.Text.Json.Nodes;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Input schema construction for the Save Screenshot tool.
/// </summary>
internal static class SaveScreenshotSchema
{
    /// <summary>
    /// Builds the input schema for the Save Screenshot tool.
    /// </summary>
    public static JsonObject Create() =>
        new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["image_path"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "The relative path where the screenshot should be saved, without the PNG extension. "
                        + "The path is relative to the base directory specified during tool initialization. "
                        + "For example, if base_dir is '/screenshots' and image_path is 'test/my_screenshot', "
                        + "the file will be saved as '/screenshots/test/my_screenshot.png'. "
                        + "Subdirectories will be created automatically if needed.",
                },
            },
            ["required"] = new JsonArray("image_path"),
        };
}
