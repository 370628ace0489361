using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Performs a swipe from one screen position to another on the targeted iOS simulator. The optional
/// <c>duration</c> defaults to 1000.
/// </summary>
public sealed class IosSwipeTool : IosBaseTool {
  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    var x1 = input["x1"]!.GetValue<int>();
    var y1 = input["y1"]!.GetValue<int>();
    var x2 = input["x2"]!.GetValue<int>();
    var y2 = input["y2"]!.GetValue<int>();
    // Defaults to 1000 when absent. The value is passed on without range checks, so zero or
    // negative values reach SwipeAsync unchanged.
    var duration = input["duration"]?.GetValue<int>() ?? 1000;

    await AgentOs.SwipeAsync(x1, y1, x2, y2, duration, cancellationToken).ConfigureAwait(false);

    // The message reports only the coordinates, not the duration used.
    return $"Swiped from ({x1}, {y1}) to ({x2}, {y2})";
  }
}
