using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Presses a raw HID keyboard keycode on the targeted iOS simulator.
/// </summary>
public sealed class IosKeyTapTool : IosBaseTool {
  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    // GetKeycode tries UInt64 first and falls back to int, so both JSON number forms are accepted.
    var keycode = GetKeycode(input["keycode"]!);

    await AgentOs.KeyTapAsync(keycode, cancellationToken).ConfigureAwait(false);
    // Invariant formatting keeps the reported number independent of the current culture.
    return $"Tapped key {keycode.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
  }
}
