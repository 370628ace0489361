using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Takes a screenshot of the targeted iOS simulator. The tool is marked <see cref="Tool.IsCacheable" />.
/// </summary>
public sealed class IosScreenshotTool : IosBaseTool {
  /// <param name="agentOs">The iOS agent operating system used to capture the screen.</param>
  public IosScreenshotTool(IIosAgentOs agentOs)
      : base("screenshot_tool",
          "Takes a screenshot of the iOS simulator screen. Use it to check the current state of " +
          "the device before and after an action.",
          agentOs) {
    // The base constructor has no parameter for this flag, so it is set after construction.
    IsCacheable = true;
  }

  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    // Input is ignored. The constructor passes no schema, so the tool takes no arguments.
    var image = await AgentOs.ScreenshotAsync(cancellationToken).ConfigureAwait(false);
    // The result carries both a text line and the captured image.
    return ToolResult.FromTextAndImage("Screenshot was taken.", image);
  }
}
