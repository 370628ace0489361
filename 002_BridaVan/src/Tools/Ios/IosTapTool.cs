using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Taps at a screen position on the targeted iOS simulator, optionally several times with a delay after each tap.
/// </summary>
public sealed class IosTapTool : IosBaseTool {
  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    var x = input["x"]!.GetValue<int>();
    var y = input["y"]!.GetValue<int>();
    // Defaults are one tap and a 50 ms delay after each tap.
    var repeat = input["repeat"]?.GetValue<int>() ?? 1;
    var repeatDelayInMs = input["repeat_delay_in_ms"]?.GetValue<int>() ?? 50;

    // A delay of 0 is accepted; only negative values are rejected.
    if (repeatDelayInMs < 0) {
      throw new ArgumentException($"Delay between taps must be a positive integer. Got {repeatDelayInMs}.");
    }
    if (repeat < 1) {
      throw new ArgumentException($"Number of taps must be a positive integer. Got {repeat}.");
    }

    // The delay also follows the last tap. For example, 3 taps at 50 ms wait at least 150 ms in
    // total. Cancellation can interrupt any tap or delay.
    for (var i = 0; i < repeat; i++) {
      await AgentOs.TapAsync(x, y, cancellationToken).ConfigureAwait(false);
      await Task.Delay(repeatDelayInMs, cancellationToken).ConfigureAwait(false);
    }

    return $"Tapped at ({x}, {y})";
  }
}
