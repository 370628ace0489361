using System.Text.Json.Nodes;
using BridaVan.Devices.Drivers;
using BridaVan.Surface;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Android;

/// <summary>
/// The <see cref="Capability"/> set of an Android device — the single place tool names map onto
/// <see cref="AndroidScreen"/> operations. Coordinates are model-facing; the screen scales them.
/// </summary>
internal static class AndroidCapabilities
{
    /// <summary>A fresh set.</summary>
    public static IReadOnlyList<Capability> Default() =>
    [
        new AndroidScreenshotCapability(),
        new AndroidTapCapability(),
        new AndroidSwipeCapability(),
        new AndroidDragAndDropCapability(),
        new AndroidTypeCapability(),
        new AndroidKeyTapCapability(),
        new AndroidKeyCombinationCapability(),
        new AndroidShellCapability(),
        new AndroidUiElementsCapability(),
        new ScreenlessCapability<AndroidScreen>("exception_tool", static () => new ExceptionTool()),
    ];

    /// <summary>
    /// Builds a new node on each call, because a JsonNode can have only one parent and a shared
    /// instance could not sit in both key tool schemas. The enum lists exactly the AndroidKey names
    /// that the key tools pass to Enum.Parse.
    /// </summary>
    internal static JsonObject KeyProperty(string description) => new()
    {
        ["type"] = "string",
        ["description"] = description,
        ["enum"] = new JsonArray([.. Enum.GetNames<AndroidKey>().Select(name => (JsonNode)name)]),
    };
}

/// <summary>Base of the Android capabilities: a tool bound to the device's <see cref="AndroidScreen"/>.</summary>
internal abstract class AndroidCapability(string name, string description, JsonObject? inputSchema = null)
    : ScreenCapability<AndroidScreen>(name, description, inputSchema);

internal sealed class AndroidScreenshotCapability : AndroidCapability
{
    public AndroidScreenshotCapability()
        : base("screenshot_tool", "Takes a screenshot of the Android device's selected display.")
    {
        IsCacheable = true;
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken) =>
        ToolResult.FromTextAndImage("Screenshot was taken.", await screen.ScreenshotAsync(cancellationToken).ConfigureAwait(false));
}

internal sealed class AndroidTapCapability : AndroidCapability
{
    public AndroidTapCapability()
        : base("tap_tool", "Taps the Android screen at the given position.",
            Schema.Object(("x", Schema.Integer("The x coordinate.")), ("y", Schema.Integer("The y coordinate."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // ParseCoordinates also accepts strings, or both numbers in one field. For example, x =
        // "100,200" with y missing gives (100, 200). Swipe and drag below read their fields
        // strictly instead.
        var (x, y) = MoveMouseCapability.ParseCoordinates(input["x"], input["y"]);
        await screen.TapAsync(x, y, cancellationToken).ConfigureAwait(false);
        return $"Tapped at ({x}, {y}).";
    }
}

internal sealed class AndroidSwipeCapability : AndroidCapability
{
    public AndroidSwipeCapability()
        : base("swipe_tool", "Swipes on the Android screen from one position to another.", DragSchema())
    {
    }

    /// <summary>
    /// Swipe and drag-and-drop share this schema but call it separately, so the two schemas hold
    /// separate nodes. duration_in_ms is optional, and its 1000 default is applied in InvokeAsync,
    /// matching the description.
    /// </summary>
    internal static JsonObject DragSchema() => Schema.Require(Schema.Object(
        ("x1", Schema.Integer("Start x.")), ("y1", Schema.Integer("Start y.")),
        ("x2", Schema.Integer("End x.")), ("y2", Schema.Integer("End y.")),
        ("duration_in_ms", Schema.Integer("How long the movement takes in milliseconds. Defaults to 1000"))),
        "x1", "y1", "x2", "y2");

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // The coordinates are read with GetValue<int>, so a string or fractional value throws
        // instead of being parsed leniently as tap does. A missing required field fails on the
        // null-forgiving access.
        await screen.SwipeAsync(input["x1"]!.GetValue<int>(), input["y1"]!.GetValue<int>(), input["x2"]!.GetValue<int>(),
            input["y2"]!.GetValue<int>(), input["duration_in_ms"]?.GetValue<int>() ?? 1000, cancellationToken).ConfigureAwait(false);
        return "Swiped.";
    }
}

internal sealed class AndroidDragAndDropCapability : AndroidCapability
{
    public AndroidDragAndDropCapability()
        : base("drag_and_drop_tool", "Drags from one position on the Android screen and drops at another.", AndroidSwipeCapability.DragSchema())
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        await screen.DragAndDropAsync(input["x1"]!.GetValue<int>(), input["y1"]!.GetValue<int>(), input["x2"]!.GetValue<int>(),
            input["y2"]!.GetValue<int>(), input["duration_in_ms"]?.GetValue<int>() ?? 1000, cancellationToken).ConfigureAwait(false);
        return "Dragged and dropped.";
    }
}

internal sealed class AndroidTypeCapability : AndroidCapability
{
    /// <summary>
    /// Schema.Object marks text as required.
    /// </summary>
    public AndroidTypeCapability()
        : base("type_tool", "Types printable ASCII text into the focused field of the Android device.",
            Schema.Object(("text", new JsonObject { ["type"] = "string", ["description"] = "The text to type." })))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        var text = input["text"]!.GetValue<string>();
        await screen.TypeAsync(text, cancellationToken).ConfigureAwait(false);
        return $"Text '{text}' was typed.";
    }
}

internal sealed class AndroidKeyTapCapability : AndroidCapability
{
    public AndroidKeyTapCapability()
        : base("key_tap_tool", "Taps a key of the Android device (for example HOME, BACK or ENTER).",
            Schema.Object(("key", AndroidCapabilities.KeyProperty("The key to tap."))))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // Enum.Parse is case-sensitive here, so a lower-case or unknown name throws
        // ArgumentException.
        var key = Enum.Parse<AndroidKey>(input["key"]!.GetValue<string>());
        await screen.KeyTapAsync(key, cancellationToken).ConfigureAwait(false);
        return $"Key {key} was tapped.";
    }
}

internal sealed class AndroidKeyCombinationCapability : AndroidCapability
{
    public AndroidKeyCombinationCapability()
        : base("key_combination_tool", "Presses two or more keys of the Android device together.",
            Schema.Require(Schema.Object(
                ("keys", new JsonObject { ["type"] = "array", ["items"] = AndroidCapabilities.KeyProperty("A key."), ["minItems"] = 2 }),
                ("duration_in_ms", Schema.Integer("How long the keys are held in milliseconds. Defaults to 100"))), "keys"))
    {
    }

    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken)
    {
        // Every entry must be an AndroidKey name. Order and duplicates are passed on as given.
        var keys = input["keys"]!.AsArray().Select(node => Enum.Parse<AndroidKey>(node!.GetValue<string>())).ToList();
        // The keys are held for 100 ms when duration_in_ms is absent, matching the schema
        // description.
        await screen.KeyCombinationAsync(keys, input["duration_in_ms"]?.GetValue<int>() ?? 100, cancellationToken).ConfigureAwait(false);
        // The names are joined with '+', so keys [X, Y] give "Keys X+Y were pressed together."
        return $"Keys {string.Join("+", keys)} were pressed together.";
    }
}

internal sealed class AndroidShellCapability : AndroidCapability
{
    public AndroidShellCapability()
        : base("shell_tool", "Runs a shell command on the Android device and returns its output.",
            Schema.Object(("command", new JsonObject { ["type"] = "string", ["description"] = "The shell command." })))
    {
    }

    /// <summary>
    /// The raw shell output string becomes the tool result through the same string conversion the
    /// other tools use.
    /// </summary>
    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken) =>
        await screen.ShellAsync(input["command"]!.GetValue<string>(), cancellationToken).ConfigureAwait(false);
}

internal sealed class AndroidUiElementsCapability : AndroidCapability
{
    public AndroidUiElementsCapability()
        : base("ui_elements_tool", "Lists the UI elements on the Android screen (from the UI hierarchy) with their texts and positions.")
    {
        IsCacheable = true;
    }

    /// <summary>
    /// The model receives the collection's ToString text. Its positions do not pass through the
    /// coordinate scaler.
    /// </summary>
    protected override async ValueTask<ToolResult> InvokeAsync(AndroidScreen screen, JsonObject input, CancellationToken cancellationToken) =>
        (await screen.GetUiElementsAsync(cancellationToken).ConfigureAwait(false)).ToString();
}
