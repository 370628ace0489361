using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Presses a hardware/simulator button (<c>home</c>, <c>lock</c>, <c>siri</c>, <c>side_button</c>, or
/// <c>apple_pay</c>) on the targeted iOS simulator. The button name is matched case-insensitively, ignoring
/// underscores.
/// </summary>
public sealed class IosButtonTapTool : IosBaseTool {
  /// <inheritdoc />
  public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default) {
    var buttonName = input["button"]!.GetValue<string>();
    if (!TryParseButton(buttonName, out var button)) {
      throw new ArgumentException($"Unknown iOS button '{buttonName}'.");
    }

    await AgentOs.ButtonTapAsync(button, cancellationToken).ConfigureAwait(false);

    // Echoes the name as the caller wrote it, not the normalized enum name.
    return "Pressed button: " + buttonName;
  }

  /// <summary>
  /// Underscores are stripped from the input before an ordinal, case-insensitive comparison with
  /// the enum names. For example, "side_button", "SIDE_BUTTON" and "SideButton" all match
  /// SideButton. The first matching value wins.
  /// </summary>
  private static Boolean TryParseButton(string name, out IosButton button) {
    foreach (var candidate in Enum.GetValues<IosButton>()) {
      if (string.Equals(candidate.ToString(), name.Replace("_", "", StringComparison.Ordinal),
          StringComparison.OrdinalIgnoreCase)) {
        button = candidate;
        return true;
      }
    }
    // The out value is IosButton's zero value here, so callers must check the return before using
    // it.
    button = default;
    return false;
  }
}
