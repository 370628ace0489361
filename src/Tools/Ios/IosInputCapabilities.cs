using System.Text.Json.Nodes;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Ios;

// The names, descriptions and input schemas of the iOS capabilities whose actions IosCapability.cs holds.

internal sealed partial class IosTapCapability
{
    /// <summary>
    /// Only x and y are required. The defaults named for repeat and repeat_delay_in_ms are
    /// description text for the caller; the schema itself sets no default.
    /// </summary>
    public IosTapCapability()
        : base("tap_tool", "Taps the iOS simulator screen at the given pixel position, optionally several times.",
            Schema.Object(
                ("x", Schema.Integer("The x coordinate in pixels.")),
                ("y", Schema.Integer("The y coordinate in pixels.")),
                ("repeat", Schema.Integer("How many times to tap. Defaults to 1")),
                ("repeat_delay_in_ms", Schema.Integer("Delay between repeated taps in milliseconds. Defaults to 50")))
            .Require("x", "y"))
    {
    }
}

internal sealed partial class IosSwipeCapability
{
    /// <summary>
    /// All four coordinates are required and duration may be omitted. As with tap, its default is
    /// stated only in the description.
    /// </summary>
    public IosSwipeCapability()
        : base("swipe_tool", "Swipes on the iOS simulator screen from one pixel position to another.",
            Schema.Object(
                ("x1", Schema.Integer("Start x in pixels.")), ("y1", Schema.Integer("Start y in pixels.")),
                ("x2", Schema.Integer("End x in pixels.")), ("y2", Schema.Integer("End y in pixels.")),
                ("duration", Schema.Integer("How long the swipe takes in milliseconds. Defaults to 1000")))
            .Require("x1", "y1", "x2", "y2"))
    {
    }
}

internal sealed partial class IosTypeCapability
{
    /// <summary>
    /// From here on no capability calls Require, so none of these schemas marks its field as
    /// required.
    /// </summary>
    public IosTypeCapability()
        : base("type_tool", "Types the given text into the focused field of the iOS simulator.",
            Schema.Object(("text", new JsonObject { ["type"] = "string", ["description"] = "The text to type." })))
    {
    }
}

internal sealed partial class IosButtonTapCapability
{
    /// <summary>
    /// The enum keyword limits button to the names IosButtonsEnum returns.
    /// </summary>
    public IosButtonTapCapability()
        : base("button_tap_tool", "Presses a hardware button of the iOS simulator (for example the home button).",
            Schema.Object(("button", new JsonObject { ["type"] = "string", ["description"] = "The button to press.", ["enum"] = IosButtonsEnum() })))
    {
    }
}

internal sealed partial class IosKeyTapCapability
{
    public IosKeyTapCapability()
        : base("key_tap_tool", "Taps a key of the iOS simulator's keyboard by its HID keycode.",
            Schema.Object(("keycode", Schema.Integer("The HID keycode of the key."))))
    {
    }
}

internal sealed partial class IosKeySequenceCapability
{
    /// <summary>
    /// No minItems is set, so an empty keycodes array passes the schema.
    /// </summary>
    public IosKeySequenceCapability()
        : base("key_sequence_tool", "Taps a sequence of keys of the iOS simulator's keyboard by their HID keycodes.",
            Schema.Object(("keycodes", new JsonObject
            {
                ["type"] = "array", ["items"] = new JsonObject { ["type"] = "integer" }, ["description"] = "The HID keycodes, in order.",
            })))
    {
    }
}

internal sealed partial class IosOpenUrlCapability
{
    public IosOpenUrlCapability()
        : base("open_url_tool", "Opens a URL (web page or deep link) on the iOS simulator.",
            Schema.Object(("url", new JsonObject { ["type"] = "string", ["description"] = "The URL to open." })))
    {
    }
}

internal sealed partial class IosLaunchAppCapability
{
    public IosLaunchAppCapability()
        : base("launch_app_tool", "Launches an installed app on the iOS simulator by its bundle id.",
            Schema.Object(("bundle_id", new JsonObject { ["type"] = "string", ["description"] = "The app's bundle id." })))
    {
    }
}

internal sealed partial class IosTerminateAppCapability
{
    public IosTerminateAppCapability()
        : base("terminate_app_tool", "Terminates a running app on the iOS simulator by its bundle id.",
            Schema.Object(("bundle_id", new JsonObject { ["type"] = "string", ["description"] = "The app's bundle id." })))
    {
    }
}

internal sealed partial class IosSetLocationCapability
{
    /// <summary>
    /// Both values are JSON numbers, so fractional degrees pass. The schema sets no range for them.
    /// </summary>
    public IosSetLocationCapability()
        : base("set_location_tool", "Sets the simulated GPS location of the iOS simulator.",
            Schema.Object(
                ("latitude", new JsonObject { ["type"] = "number", ["description"] = "Latitude in degrees." }),
                ("longitude", new JsonObject { ["type"] = "number", ["description"] = "Longitude in degrees." })))
    {
    }
}
