using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Types a string of text into the focused input field of the targeted iOS simulator.
/// </summary>
public sealed class IosTypeTool : IosBaseTool {
  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    var text = input["text"]!.GetValue<string>();
    // Any exception from TypeAsync propagates, so the echo below is returned only after typing
    // finishes.
    await AgentOs.TypeAsync(text, cancellationToken).ConfigureAwait(false);
    return "Typed: " + text;
  }
}
