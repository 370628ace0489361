using BridaVan.Interop.Idb;

namespace BridaVan.Tools.Ios;

/// <summary>
/// HID event dictionaries for touch, button and keyboard input.
/// </summary>
internal static class IosHid
{
    /// <summary>
    /// Keyboard usage of the Left Shift modifier.
    /// </summary>
    private const ulong ShiftKeycode = 225;

    /// <summary>
    /// The HID events for a single tap at point coordinates. Holds the touch for the given duration, if any.
    /// </summary>
    internal static IReadOnlyList<HIDEvent> TapEvents(double x, double y, double? durationInSeconds = null) =>
        PressWithDuration(
            new HIDEvent.Types.HIDPressAction
            {
                Touch = new HIDEvent.Types.HIDTouch { Point = new Point { X = x, Y = y } }
            },
            durationInSeconds);

    /// <summary>
    /// The HID events for a swipe. <paramref name="delta"/> is passed on to the swipe as is.
    /// </summary>
    internal static IReadOnlyList<HIDEvent> SwipeEvents(
        double x1,
        double y1,
        double x2,
        double y2,
        double? durationInSeconds = null,
        double? delta = null)
    {
        // Duration and delta are set only when given, so an absent value leaves the field unset
        // and the swipe uses its own default.
        HIDEvent.Types.HIDSwipe swipe = new()
        {
            Start = new Point { X = x1, Y = y1 },
            End = new Point { X = x2, Y = y2 },
        };

        if (durationInSeconds.HasValue)
        {
            swipe.Duration = durationInSeconds.Value;
        }

        if (delta.HasValue)
        {
            swipe.Delta = delta.Value;
        }

        // A swipe is a single event, unlike taps and presses, which are built as a down and up
        // pair.
        return [new HIDEvent { Swipe = swipe }];
    }

    /// <summary>
    /// The HID events for a button press.
    /// </summary>
    internal static IReadOnlyList<HIDEvent> ButtonEvents(IosButton button, double? durationInSeconds = null) =>
        PressWithDuration(
            new HIDEvent.Types.HIDPressAction { Button = new HIDEvent.Types.HIDButton { Button = ToProto(button) } },
            durationInSeconds);

    /// <summary>
    /// The HID events for a key press by HID usage code.
    /// </summary>
    internal static IReadOnlyList<HIDEvent> KeyEvents(ulong keycode, double? durationInSeconds = null) =>
        PressWithDuration(
            new HIDEvent.Types.HIDPressAction { Key = new HIDEvent.Types.HIDKey { Keycode = keycode } },
            durationInSeconds);

    /// <summary>
    /// The HID events for typing text. Shifted characters are sent as a chord of Shift and the key.
    /// </summary>
    internal static IReadOnlyList<HIDEvent> TextEvents(string text)
    {
        List<HIDEvent> events = [];
        foreach (char character in text)
        {
            // A character missing from the map fails the whole call before anything is sent, so no
            // partial text is typed.
            if (!KeyMap.TryGetValue(character, out (ulong keycode, bool shift) typed))
            {
                throw new AgentOSException(
                    $"Text contains the character '{character}' which has no iOS HID keycode. " +
                    "Only ASCII-printable text (and newline) can be typed.");
            }

            (ulong keycode, bool shift) = typed;

            // Shift goes down before the key and comes up after it, so the key is read as shifted;
            // for 'A' that is Shift down, 0x04 down, 0x04 up, Shift up.
            if (shift)
            {
                events.Add(KeyDown(ShiftKeycode));
                events.Add(KeyDown(keycode));
                events.Add(KeyUp(keycode));
                events.Add(KeyUp(ShiftKeycode));
            }
            else
            {
                // Unshifted characters are a plain down and up of the key, two events per
                // character.
                events.Add(KeyDown(keycode));
                events.Add(KeyUp(keycode));
            }
        }

        // Empty text yields an empty list.
        return events;
    }

    private static List<HIDEvent> PressWithDuration(HIDEvent.Types.HIDPressAction action, double? durationInSeconds)
    {
        List<HIDEvent> events =
        [
            new HIDEvent
            {
                Press = new HIDEvent.Types.HIDPress
                {
                    Action = action, Direction = HIDEvent.Types.HIDDirection.Down
                }
            }
        ];

        // Null, zero and negative durations all add no delay, leaving a down immediately followed
        // by an up.
        if (durationInSeconds is > 0)
        {
            // The delay sits between down and up so the touch, button or key is held for that many
            // seconds.
            events.Add(new HIDEvent { Delay = new HIDEvent.Types.HIDDelay { Duration = durationInSeconds.Value } });
        }

        // The up event reuses the same action object as the down, so both refer to the same touch
        // point, button or key.
        events.Add(new HIDEvent
        {
            Press = new HIDEvent.Types.HIDPress
            {
                Action = action, Direction = HIDEvent.Types.HIDDirection.Up
            }
        });
        return events;
    }

    private static HIDEvent KeyDown(ulong keycode) => new()
    {
        Press = new HIDEvent.Types.HIDPress
        {
            Action = new HIDEvent.Types.HIDPressAction { Key = new HIDEvent.Types.HIDKey { Keycode = keycode } },
            Direction = HIDEvent.Types.HIDDirection.Down
        }
    };

    private static HIDEvent KeyUp(ulong keycode) => new()
    {
        Press = new HIDEvent.Types.HIDPress
        {
            Action = new HIDEvent.Types.HIDPressAction { Key = new HIDEvent.Types.HIDKey { Keycode = keycode } },
            Direction = HIDEvent.Types.HIDDirection.Up
        }
    };

    /// <summary>
    /// Values outside the five known buttons throw rather than sending an unmapped button.
    /// </summary>
    private static HIDEvent.Types.HIDButtonType ToProto(IosButton button) => button switch
    {
        IosButton.ApplePay => HIDEvent.Types.HIDButtonType.ApplePay,
        IosButton.Home => HIDEvent.Types.HIDButtonType.Home,
        IosButton.Lock => HIDEvent.Types.HIDButtonType.Lock,
        IosButton.SideButton => HIDEvent.Types.HIDButtonType.SideButton,
        IosButton.Siri => HIDEvent.Types.HIDButtonType.Siri,
        _ => throw new ArgumentOutOfRangeException(nameof(button), button, "Unknown iOS button."),
    };

    /// <summary>
    /// ASCII characters mapped to HID keyboard usages, keyed by the typed character.
    /// The bool signals whether Shift needs to be held.
    /// </summary>
    internal static readonly IReadOnlyDictionary<char, (ulong Keycode, bool Shift)> KeyMap =
        new Dictionary<char, (ulong, bool)>
        {
            // Lower and upper case letters share one usage and differ only by the Shift flag; the
            // shifted symbols share their usage with the unshifted key beside them, such as '1'
            // and '!'.
            ['a'] = (0x04, false), ['b'] = (0x05, false), ['c'] = (0x06, false), ['d'] = (0x07, false),
            ['e'] = (0x08, false), ['f'] = (0x09, false), ['g'] = (0x0A, false), ['h'] = (0x0B, false),
            ['i'] = (0x0C, false), ['j'] = (0x0D, false), ['k'] = (0x0E, false), ['l'] = (0x0F, false),
            ['m'] = (0x10, false), ['n'] = (0x11, false), ['o'] = (0x12, false), ['p'] = (0x13, false),
            ['q'] = (0x14, false), ['r'] = (0x15, false), ['s'] = (0x16, false), ['t'] = (0x17, false),
            ['u'] = (0x18, false), ['v'] = (0x19, false), ['w'] = (0x1A, false), ['x'] = (0x1B, false),
            ['y'] = (0x1C, false), ['z'] = (0x1D, false),

            ['A'] = (0x04, true), ['B'] = (0x05, true), ['C'] = (0x06, true), ['D'] = (0x07, true),
            ['E'] = (0x08, true), ['F'] = (0x09, true), ['G'] = (0x0A, true), ['H'] = (0x0B, true),
            ['I'] = (0x0C, true), ['J'] = (0x0D, true), ['K'] = (0x0E, true), ['L'] = (0x0F, true),
            ['M'] = (0x10, true), ['N'] = (0x11, true), ['O'] = (0x12, true), ['P'] = (0x13, true),
            ['Q'] = (0x14, true), ['R'] = (0x15, true), ['S'] = (0x16, true), ['T'] = (0x17, true),
            ['U'] = (0x18, true), ['V'] = (0x19, true), ['W'] = (0x1A, true), ['X'] = (0x1B, true),
            ['Y'] = (0x1C, true), ['Z'] = (0x1D, true),

            ['1'] = (0x1E, false), ['2'] = (0x1F, false), ['3'] = (0x20, false), ['4'] = (0x21, false),
            ['5'] = (0x22, false), ['6'] = (0x23, false), ['7'] = (0x24, false), ['8'] = (0x25, false),
            ['9'] = (0x26, false), ['0'] = (0x27, false),

            ['\n'] = (0x28, false),

            [';'] = (0x33, false), ['='] = (0x2E, false), [','] = (0x36, false), ['-'] = (0x2D, false),
            ['.'] = (0x37, false), ['/'] = (0x38, false), ['`'] = (0x35, false), ['['] = (0x2F, false),
            ['\\'] = (0x31, false), [']'] = (0x30, false), ['\''] = (0x34, false), [' '] = (0x2C, false),

            ['!'] = (0x1E, true), ['@'] = (0x1F, true), ['#'] = (0x20, true), ['$'] = (0x21, true),
            ['%'] = (0x22, true), ['^'] = (0x23, true), ['&'] = (0x24, true), ['*'] = (0x25, true),
            ['('] = (0x26, true), [')'] = (0x27, true),

            ['_'] = (0x2D, true), ['+'] = (0x2E, true), ['{'] = (0x2F, true), ['}'] = (0x30, true),
            [':'] = (0x33, true), ['"'] = (0x34, true), ['|'] = (0x31, true), ['<'] = (0x36, true),
            ['>'] = (0x37, true), ['?'] = (0x38, true), ['~'] = (0x35, true),
        };
}
