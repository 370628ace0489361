using System.Text.Json.Nodes;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Shared base for the iOS simulator tools: each derives from <see cref="Tool" /> and operates through the
/// <see cref="IIosAgentOs" /> contract.
/// </summary>
public abstract class IosBaseTool : Tool {
  /// <param name="name">The tool's name as the model refers to it.</param>
  /// <param name="description">What the tool does, in plain language.</param>
  /// <param name="agentOs">The iOS agent operating system the tool drives.</param>
  /// <param name="inputSchema">The tool's input schema, or <c>null</c> if it takes no arguments.</param>
  protected IosBaseTool(string name, string description, IIosAgentOs agentOs, JsonObject? inputSchema = null)
      : base(name, description, inputSchema) {
    AgentOs = agentOs;
  }

  /// <summary>
  /// The iOS agent operating system this tool drives.
  /// </summary>
  protected IIosAgentOs AgentOs { get; }

  /// <summary>
  /// A new array is built on every call, so each schema gets its own nodes; a JsonNode can have
  /// only one parent. Names are upper-cased without underscores, e.g. SideButton becomes
  /// "SIDEBUTTON". The button tool's parser accepts this form.
  /// </summary>
  internal static JsonArray IosButtonsEnum() => new([.. Enum.GetNames<IosButton>().Select(name =>
      (JsonNode)name.ToUpperInvariant())]);

  /// <summary>
  /// Reads an integer-valued <c>JsonNode</c> as a <c>UInt64</c> HID keycode, falling back to an <see cref="int" />
  /// read when the node doesn't hold a <see cref="UInt64" />.
  /// </summary>
  internal static UInt64 GetKeycode(JsonNode node) =>
      node.AsValue().TryGetValue<UInt64>(out var value) ? value : (UInt64)node.GetValue<int>();
}
