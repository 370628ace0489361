using System.Text.Json.Nodes;

namespace BridaVan.Tools.Computer;

/// <summary>
/// The input vocabulary the computer, web and keyboard tools share: key and modifier names for the
/// schemas, and the parsing of the mouse button and modifier inputs.
/// </summary>
public static class ComputerToolSchemas
{
    private static readonly (string Name, ModifierKeys Flag)[] Modifiers =
    [
        ("command", ModifierKeys.Command),
        ("alt", ModifierKeys.Alt),
        ("control", ModifierKeys.Control),
        ("shift", ModifierKeys.Shift),
        ("right_shift", ModifierKeys.RightShift),
    ];

    /// <summary>The <c>enum</c> of a key input.</summary>
    public static JsonArray AllKeysEnum() => [.. Key.AllNames.Select(name => (JsonNode)name)];

    /// <summary>The <c>enum</c> of a modifier key input.</summary>
    public static JsonArray ModifierKeysEnum() => [.. Modifiers.Select(m => (JsonNode)m.Name)];

    /// <summary><c>left</c>, <c>middle</c> or <c>right</c>; anything else is refused.</summary>
    public static MouseButton ParseMouseButton(string button) => button switch
    {
        "left" => MouseButton.Left,
        "middle" => MouseButton.Middle,
        "right" => MouseButton.Right,
        _ => throw new ArgumentException($"Unknown mouse button '{button}'. Use left, middle or right.", nameof(button)),
    };

    /// <summary>The modifier list of a key input combined into flags; absent means none.</summary>
    public static ModifierKeys ParseModifiers(JsonNode? modifierKeys)
    {
        var result = ModifierKeys.None;
        foreach (var name in Names(modifierKeys))
        {
            var match = Modifiers.FirstOrDefault(m => m.Name == name);
            if (match.Name is null)
            {
                throw new ArgumentException($"Unknown modifier key '{name}'.", nameof(modifierKeys));
            }
            result |= match.Flag;
        }
        return result;
    }

    /// <summary>" with modifiers a, b" for a tool's result text, or "" when there are none.</summary>
    public static string DescribeModifiers(JsonNode? modifierKeys)
    {
        var names = Names(modifierKeys);
        return names.Count == 0 ? "" : $" with modifiers {string.Join(", ", names)}";
    }

    private static List<string> Names(JsonNode? modifierKeys) =>
        modifierKeys is JsonArray array ? [.. array.Select(node => node!.GetValue<string>())] : [];
}
