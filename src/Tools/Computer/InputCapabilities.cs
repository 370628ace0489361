using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BridaVan.Tools.Computer;

// The pointer, keyboard and screenshot capabilities of an Agent OS target computer (names, schemas
// and results as the computer tools had them). Coordinates are model-facing: ComputerScreen scales them.

internal sealed partial class MoveMouseCapability : ComputerCapability
{
    public MoveMouseCapability()
        : base("mouse_move", "Move the mouse to the given position on the screen.", Schema.Object(
            ("x", Schema.Integer("The x coordinate to move the mouse to.")),
            ("y", Schema.Integer("The y coordinate to move the mouse to."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var (x, y) = ParseCoordinates(input["x"], input["y"]);
        // 500 is the move duration in milliseconds, the same argument swipe fills from
        // duration_ms. Tap moves with 0.
        await screen.MouseMoveAsync(x, y, 500, cancellationToken).ConfigureAwait(false);
        return $"Mouse was moved to position ({x}, {y}).";
    }

    /// <summary>
    /// x and y as integers; when the model passes them otherwise (strings, "100,200" in one field),
    /// the first two integers found in both are taken, and anything else is refused.
    /// </summary>
    internal static (int X, int Y) ParseCoordinates(JsonNode? x, JsonNode? y)
    {
        // This fast path needs both values to be JSON integers in int range. Fractions, strings
        // and out-of-range numbers fall through to the regex.
        if (x is JsonValue xValue && xValue.TryGetValue<int>(out var xRes) &&
            y is JsonValue yValue && yValue.TryGetValue<int>(out var yRes))
        {
            return (xRes, yRes);
        }
        // Both nodes are joined so that a pair in either field counts. x = "100,200" with y = null
        // gives "100,200," and (100, 200), and x = 100 with y = "-5" gives (100, -5).
        var matches = NumberPattern().Matches($"{x},{y}");
        // Exactly two numbers are accepted. x = 1.5 with y = 2 yields 1, 5 and 2 and is refused,
        // as is a single number.
        if (matches.Count != 2)
        {
            throw new ArgumentException(
                $"Could not parse mouse_move coordinates from provided parameters x={x}, y={y}." +
                " The parameters x and y must be passed as separate integer values!");
        }
        // InvariantCulture keeps the parse independent of the host culture. A digit run beyond int
        // range throws OverflowException.
        return (int.Parse(matches[0].Value, CultureInfo.InvariantCulture), int.Parse(matches[1].Value, CultureInfo.InvariantCulture));
    }

    [GeneratedRegex(@"-?\d+")]
    private static partial Regex NumberPattern();
}

internal sealed class GetMousePositionCapability : ComputerCapability
{
    public GetMousePositionCapability()
        : base("mouse_position_tool", "Get the current position of the mouse on the screen.")
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var point = await screen.GetMousePositionAsync(cancellationToken).ConfigureAwait(false);
        return $"Mouse is at position ({point.X}, {point.Y}).";
    }
}

internal sealed class MouseClickCapability : ComputerCapability
{
    /// <summary>
    /// Require narrows the required list to mouse_button, leaving number_of_clicks optional.
    /// </summary>
    public MouseClickCapability()
        : base("mouse_click", "Click a mouse button at the current mouse position.", Schema.Object(
            ("mouse_button", Schema.MouseButton("The mouse button to click.")),
            ("number_of_clicks", new JsonObject { ["type"] = "integer", ["description"] = "How many times to click. Defaults to 1", ["default"] = 1, ["minimum"] = 1 }))
            .Require("mouse_button"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var button = input["mouse_button"]!.GetValue<string>();
        // The click count defaults to 1, as the schema's default states.
        var count = input["number_of_clicks"]?.GetValue<int>() ?? 1;
        await screen.ClickAsync(ComputerToolSchemas.ParseMouseButton(button), count, cancellationToken).ConfigureAwait(false);
        return $"Mouse button {button} was clicked {count} times.";
    }
}

internal sealed class MouseHoldDownCapability : ComputerCapability
{
    public MouseHoldDownCapability()
        : base("mouse_hold_down", "Hold down a mouse button at the current mouse position.",
            MouseButtonOnlySchema("The mouse button to hold down."))
    {
    }

    /// <summary>A schema with the one required <c>mouse_button</c> input.</summary>
    internal static JsonObject MouseButtonOnlySchema(string description) =>
        Schema.Object(("mouse_button", Schema.MouseButton(description))).Require("mouse_button");

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var button = input["mouse_button"]!.GetValue<string>();
        await screen.MouseDownAsync(ComputerToolSchemas.ParseMouseButton(button), cancellationToken).ConfigureAwait(false);
        return $"Mouse button {button} is now held down.";
    }
}

internal sealed class MouseReleaseCapability : ComputerCapability
{
    public MouseReleaseCapability()
        : base("mouse_release", "Release a mouse button at the current mouse position.",
            MouseHoldDownCapability.MouseButtonOnlySchema("The mouse button to release."))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var button = input["mouse_button"]!.GetValue<string>();
        await screen.MouseUpAsync(ComputerToolSchemas.ParseMouseButton(button), cancellationToken).ConfigureAwait(false);
        return $"Mouse button {button} was released.";
    }
}

internal sealed class MouseScrollCapability : ComputerCapability
{
    public MouseScrollCapability()
        : base("mouse_scroll", "Scroll the mouse wheel at the current mouse position.", Schema.Object(
            ("dx", Schema.Integer("Horizontal scroll amount; positive scrolls right.")),
            ("dy", Schema.Integer("Vertical scroll amount; positive scrolls down."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // dx and dy are required and read strictly, so a string throws rather than being parsed
        // like coordinates.
        var dx = input["dx"]!.GetValue<int>();
        var dy = input["dy"]!.GetValue<int>();
        await screen.MouseScrollAsync(dx, dy, cancellationToken).ConfigureAwait(false);
        return $"Mouse was scrolled by ({dx}, {dy}).";
    }
}

internal sealed class TypeCapability : ComputerCapability
{
    public TypeCapability()
        : base("type", "Type the given text at the current focus.", Schema.Object(
            ("text", new JsonObject { ["type"] = "string", ["description"] = "The text to type." }),
            ("typing_speed", new JsonObject { ["type"] = "integer", ["description"] = "Delay between keystrokes in milliseconds. Defaults to 50", ["default"] = 50 }))
            .Require("text"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var text = input["text"]!.GetValue<string>();
        // Keystrokes are 50 ms apart when typing_speed is absent, matching the schema default.
        await screen.TypeAsync(text, input["typing_speed"]?.GetValue<int>() ?? 50, cancellationToken).ConfigureAwait(false);
        return $"Text '{text}' was typed.";
    }
}

internal sealed class ScreenshotCapability : ComputerCapability
{
    public ScreenshotCapability()
        : base("screenshot", "Take a screenshot of the active display.")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken) =>
        ToolResult.FromTextAndImage("Screenshot was taken.", await screen.ScreenshotAsync(cancellationToken).ConfigureAwait(false));
}

/// <summary>A tap for a companion surface (a phone shown on the computer): move there and click.</summary>
internal sealed class TapCapability : ComputerCapability
{
    public TapCapability()
        : base("tap", "Tap the screen at the given position.", Schema.Object(
            ("x", Schema.Integer("The x coordinate to tap.")), ("y", Schema.Integer("The y coordinate to tap."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var (x, y) = MoveMouseCapability.ParseCoordinates(input["x"], input["y"]);
        // The mouse moves instantly and then clicks. ClickAsync acts at the current position, so
        // the move must come first.
        await screen.MouseMoveAsync(x, y, 0, cancellationToken).ConfigureAwait(false);
        await screen.ClickAsync(MouseButton.Left, 1, cancellationToken).ConfigureAwait(false);
        return $"Tapped at ({x}, {y}).";
    }
}

/// <summary>A swipe for a companion surface: press at the start, drag to the end, release.</summary>
internal sealed class SwipeCapability : ComputerCapability
{
    public SwipeCapability()
        : base("swipe", "Swipe from one position on the screen to another.", Schema.Object(
            ("x1", Schema.Integer("Start x.")), ("y1", Schema.Integer("Start y.")),
            ("x2", Schema.Integer("End x.")), ("y2", Schema.Integer("End y.")),
            ("duration_ms", new JsonObject { ["type"] = "integer", ["description"] = "How long the swipe takes. Defaults to 500", ["default"] = 500 }))
            .Require("x1", "y1", "x2", "y2"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var (x1, y1) = MoveMouseCapability.ParseCoordinates(input["x1"], input["y1"]);
        var (x2, y2) = MoveMouseCapability.ParseCoordinates(input["x2"], input["y2"]);
        // The order is: jump to the start, press, move to the end over duration_ms, then release.
        await screen.MouseMoveAsync(x1, y1, 0, cancellationToken).ConfigureAwait(false);
        await screen.MouseDownAsync(MouseButton.Left, cancellationToken).ConfigureAwait(false);
        // This tool uses duration_ms rather than the Android tools' duration_in_ms, and defaults
        // to 500 rather than 1000.
        await screen.MouseMoveAsync(x2, y2, input["duration_ms"]?.GetValue<int>() ?? 500, cancellationToken).ConfigureAwait(false);
        await screen.MouseUpAsync(MouseButton.Left, cancellationToken).ConfigureAwait(false);
        return $"Swiped from ({x1}, {y1}) to ({x2}, {y2}).";
    }
}

internal sealed class KeyboardPressedCapability : ComputerCapability
{
    public KeyboardPressedCapability()
        : base("keyboard_pressed", "Press and hold a keyboard key.",
            KeySchema("The key to press.", "List of modifier keys to press along with the main key."))
    {
        IsCacheable = true;
    }

    /// <summary>
    /// The key input: <c>key</c> (required), <c>modifier_keys</c> and, with <paramref name="repeat"/>,
    /// a <c>count</c> of taps.
    /// </summary>
    internal static JsonObject KeySchema(string keyDescription, string modifiersDescription, bool repeat = false)
    {
        // key accepts any key name, while each modifier_keys item is restricted to the modifier
        // names.
        var schema = Schema.Object(
            ("key", new JsonObject { ["type"] = "string", ["description"] = keyDescription, ["enum"] = ComputerToolSchemas.AllKeysEnum() }),
            ("modifier_keys", new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string", ["enum"] = ComputerToolSchemas.ModifierKeysEnum() },
                ["description"] = modifiersDescription,
            }));
        if (repeat)
        {
            // count is added only when repeat is set, which only keyboard_tap does.
            schema["properties"]!["count"] = new JsonObject
            {
                ["type"] = "integer", ["description"] = "The number of times to tap the key. Defaults to 1", ["default"] = 1, ["minimum"] = 1,
            };
        }
        // Require replaces the all-required list that Object built, leaving modifier_keys and
        // count optional.
        return schema.Require("key");
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        await screen.KeyDownAsync(new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), cancellationToken).ConfigureAwait(false);
        return $"Key {key} was pressed{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.";
    }
}

internal sealed class KeyboardReleaseCapability : ComputerCapability
{
    public KeyboardReleaseCapability()
        : base("keyboard_release", "Release a keyboard key.",
            KeyboardPressedCapability.KeySchema("The key to release.", "List of modifier keys to release along with the main key."))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        await screen.KeyUpAsync(new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), cancellationToken).ConfigureAwait(false);
        return $"Key {key} was released{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])}.";
    }
}

internal sealed class KeyboardTapCapability : ComputerCapability
{
    public KeyboardTapCapability()
        : base("keyboard_tap", "Tap (press and release) a keyboard key.",
            KeyboardPressedCapability.KeySchema("The key to tap.", "List of modifier keys to press along with the main key.", repeat: true))
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(ComputerScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var key = input["key"]!.GetValue<string>();
        var count = input["count"]?.GetValue<int>() ?? 1;
        await screen.KeyTapAsync(new Key(key), ComputerToolSchemas.ParseModifiers(input["modifier_keys"]), count, cancellationToken).ConfigureAwait(false);
        // A count of 1 gives "1 time" and 3 gives "3 times".
        return $"Key {key} was tapped{ComputerToolSchemas.DescribeModifiers(input["modifier_keys"])} {count} time{(count != 1 ? "s" : "")}.";
    }
}

/// <summary>The small JSON-schema builders the computer capabilities share.</summary>
internal static class Schema
{
    /// <summary>An object schema with the given properties, all required.</summary>
    public static JsonObject Object(params (string Name, JsonObject Property)[] properties)
    {
        // Every property starts out required; call Require to narrow the list. A repeated name
        // overwrites the earlier property but appears twice in required.
        var props = new JsonObject();
        foreach (var (name, property) in properties)
        {
            // A JsonNode may have only one parent, so adding a property node that already sits in
            // another schema throws InvalidOperationException. That is why the shared builders
            // return new nodes on each call.
            props[name] = property;
        }
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = props,
            ["required"] = new JsonArray([.. properties.Select(p => (JsonNode)p.Name)]),
        };
    }

    /// <summary>The same schema with only <paramref name="names"/> required.</summary>
    public static JsonObject Require(this JsonObject schema, params string[] names)
    {
        // This replaces the list rather than adding to it, and changes the given schema in place.
        schema["required"] = new JsonArray([.. names.Select(n => (JsonNode)n)]);
        return schema;
    }

    public static JsonObject Integer(string description) => new() { ["type"] = "integer", ["description"] = description };

    /// <summary>
    /// ComputerToolSchemas.ParseMouseButton receives one of these three names from the mouse tools.
    /// </summary>
    public static JsonObject MouseButton(string description) => new()
    {
        ["type"] = "string", ["description"] = description, ["enum"] = new JsonArray("left", "middle", "right"),
    };
}
