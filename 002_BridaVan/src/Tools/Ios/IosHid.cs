using BridaVan.Interop.Idb;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Pure builders for the press/swipe/keyboard <see cref="HIDEvent" /> sequences. Which char needs which chord is
/// decided in <see cref="KeyMap" />.
/// </summary>
internal static class IosHid {
  /// <summary>ShiftLeft's HID usage (0xE1). Shift is sent as an ordered down/down/up/up sequence around the key.</summary>
  private const UInt64 ShiftKeycode = 0xE1;

  /// <summary>Touch down, then, if <paramref name="durationInSeconds" /> is set and positive, a Delay of exactly that
  /// length (hold), then touch up.</summary>
  internal static IReadOnlyList<HIDEvent> TapEvents(double x, double y, double? durationInSeconds = null)
      => PressWithDuration(new HIDEvent.Types.HIDPressAction {
        Touch = new HIDEvent.Types.HIDTouch { Point = new Point { X = x, Y = y } }
      }, durationInSeconds);

  /// <summary>
  /// Produces exactly one Swipe event. Duration and delta are set only when given, so an absent
  /// value leaves that field at its protobuf default. Unlike a press, no separate Delay event is
  /// added.
  /// </summary>
  internal static IReadOnlyList<HIDEvent> SwipeEvents(double x1, double y1, double x2, double y2, double? durationInSeconds = null, double? delta = null) {
    var swipe = new HIDEvent.Types.HIDSwipe {
      Start = new Point { X = x1, Y = y1 },
      End = new Point { X = x2, Y = y2 },
    };
    // The value is copied as given. Zero or negative durations are not filtered here, unlike
    // PressWithDuration, which adds a Delay only for positive values.
    if (durationInSeconds != null) {
      swipe.Duration = durationInSeconds.Value;
    }
    if (delta != null) {
      swipe.Delta = delta.Value;
    }
    return [
      new HIDEvent { Swipe = swipe },
    ];
  }

  /// <summary>Button down, then, if <paramref name="durationInSeconds" /> is set and positive, a Delay of that length,
  /// then button up.</summary>
  internal static IReadOnlyList<HIDEvent> ButtonEvents(IosButton button, double? durationInSeconds = null)
      => PressWithDuration(new HIDEvent.Types.HIDPressAction {
        Button = new HIDEvent.Types.HIDButton { Button = ToProto(button) }
      }, durationInSeconds);

  /// <summary>
  /// Sends the keycode as given, with no shift handling. The caller supplies the HID usage
  /// directly.
  /// </summary>
  internal static IReadOnlyList<HIDEvent> KeyEvents(UInt64 keycode, double? durationInSeconds = null)
      => PressWithDuration(new HIDEvent.Types.HIDPressAction {
        Key = new HIDEvent.Types.HIDKey { Keycode = keycode }
      }, durationInSeconds);

  /// <summary>Expands <paramref name="text" /> char-by-char per <see cref="KeyMap" />. Only characters in the map
  /// (printable ASCII plus newline) can be typed; any other character fails fast rather than being silently
  /// dropped.</summary>
  internal static IReadOnlyList<HIDEvent> TextEvents(string text) {
    // Events are collected and returned only at the end. An unmappable character therefore throws
    // before any event leaves this method, so callers never get a partial sequence.
    var events = new List<HIDEvent>();
    // Iterates UTF-16 code units. A character outside the BMP arrives as two surrogate halves,
    // neither of which is in KeyMap, so it fails on the first half.
    foreach (var c in text) {
      if (!KeyMap.TryGetValue(c, out var stroke)) {
        throw new AgentOsException(
            $"Text contains the character '{c}' which has no iOS HID keycode. " +
            "Only ASCII-printable text (and newline) can be typed.");
      }
      var (keycode, shift) = stroke;
      // Shift must be held across the key's down and up. For example, 'A' becomes 0xE1 down, 4
      // down, 4 up, 0xE1 up.
      if (shift) {
        events.Add(KeyDown(ShiftKeycode));
        events.Add(KeyDown(keycode));
        events.Add(KeyUp(keycode));
        events.Add(KeyUp(ShiftKeycode));
      }
      else {
        events.Add(KeyDown(keycode));
        events.Add(KeyUp(keycode));
      }
    }
    return events;
  }

  /// <summary>
  /// The same action instance is used for both the down and the up events. A null, zero or negative
  /// duration yields 2 events. A duration of 0.5 yields 3: down, Delay 0.5, up.
  /// </summary>
  private static List<HIDEvent> PressWithDuration(HIDEvent.Types.HIDPressAction action, double? durationInSeconds) {
    var events = new List<HIDEvent> {
      new HIDEvent {
        Press = new HIDEvent.Types.HIDPress {
          Action = action,
          Direction = HIDEvent.Types.HIDDirection.Down,
        },
      },
    };
    // The pattern is false for null, zero, negatives and NaN, so none of these add a Delay.
    if (durationInSeconds is > 0) {
      events.Add(new HIDEvent {
        Delay = new HIDEvent.Types.HIDDelay { Duration = durationInSeconds.Value },
      });
    }
    events.Add(new HIDEvent {
      Press = new HIDEvent.Types.HIDPress {
        Action = action,
        Direction = HIDEvent.Types.HIDDirection.Up,
      },
    });
    return events;
  }

  private static HIDEvent KeyDown(UInt64 keycode) => new() {
    Press = new HIDEvent.Types.HIDPress {
      Action = new HIDEvent.Types.HIDPressAction { Key = new HIDEvent.Types.HIDKey { Keycode = keycode } },
      Direction = HIDEvent.Types.HIDDirection.Down,
    },
  };

  private static HIDEvent KeyUp(UInt64 keycode) => new() {
    Press = new HIDEvent.Types.HIDPress {
      Action = new HIDEvent.Types.HIDPressAction { Key = new HIDEvent.Types.HIDKey { Keycode = keycode } },
      Direction = HIDEvent.Types.HIDDirection.Up,
    },
  };

  /// <summary>
  /// Any value outside the five listed members, such as an int cast to IosButton, throws instead of
  /// mapping to a proto default.
  /// </summary>
  private static HIDEvent.Types.HIDButtonType ToProto(IosButton button) => button switch {
    IosButton.ApplePay => HIDEvent.Types.HIDButtonType.ApplePay,
    IosButton.Home => HIDEvent.Types.HIDButtonType.Home,
    IosButton.Lock => HIDEvent.Types.HIDButtonType.Lock,
    IosButton.SideButton => HIDEvent.Types.HIDButtonType.SideButton,
    IosButton.Siri => HIDEvent.Types.HIDButtonType.Siri,
    _ => throw new ArgumentOutOfRangeException(nameof(button), button, "Unknown iOS button."),
  };

  /// <summary>US-layout char→(HID usage keycode, needs shift) map for printable ASCII plus newline, which taps
  /// Return (0x28). Anything outside this map is rejected rather than silently dropped.</summary>
  internal static readonly IReadOnlyDictionary<char, (UInt64 Keycode, Boolean Shift)> KeyMap
      = new Dictionary<char, (UInt64 Keycode, Boolean Shift)> {
        // Indexer syntax overwrites a repeated key rather than throwing, so a duplicate entry
        // would silently replace the earlier one. Shifted symbols reuse their base key's code,
        // e.g. '!' and '1' are both 30. Only '\n' maps to Return (40); '\r' and '\t' are absent
        // and throw.
        ['a'] = (4, false), ['b'] = (5, false), ['c'] = (6, false), ['d'] = (7, false), ['e'] = (8, false),
        ['f'] = (9, false), ['g'] = (10, false), ['h'] = (11, false), ['i'] = (12, false), ['j'] = (13, false),
        ['k'] = (14, false), ['l'] = (15, false), ['m'] = (16, false), ['n'] = (17, false), ['o'] = (18, false),
        ['p'] = (19, false), ['q'] = (20, false), ['r'] = (21, false), ['s'] = (22, false), ['t'] = (23, false),
        ['u'] = (24, false), ['v'] = (25, false), ['w'] = (26, false), ['x'] = (27, false), ['y'] = (28, false),
        ['z'] = (29, false),
        ['A'] = (4, true), ['B'] = (5, true), ['C'] = (6, true), ['D'] = (7, true), ['E'] = (8, true),
        ['F'] = (9, true), ['G'] = (10, true), ['H'] = (11, true), ['I'] = (12, true), ['J'] = (13, true),
        ['K'] = (14, true), ['L'] = (15, true), ['M'] = (16, true), ['N'] = (17, true), ['O'] = (18, true),
        ['P'] = (19, true), ['Q'] = (20, true), ['R'] = (21, true), ['S'] = (22, true), ['T'] = (23, true),
        ['U'] = (24, true), ['V'] = (25, true), ['W'] = (26, true), ['X'] = (27, true), ['Y'] = (28, true),
        ['Z'] = (29, true),
        ['1'] = (30, false), ['2'] = (31, false), ['3'] = (32, false), ['4'] = (33, false), ['5'] = (34, false),
        ['6'] = (35, false), ['7'] = (36, false), ['8'] = (37, false), ['9'] = (38, false), ['0'] = (39, false),
        ['\n'] = (40, false),
        [';'] = (51, false), ['='] = (46, false), [','] = (54, false), ['-'] = (45, false), ['.'] = (55, false),
        ['/'] = (56, false), ['`'] = (53, false), ['['] = (47, false), ['\\'] = (49, false), [']'] = (48, false),
        ['\''] = (52, false),
        [' '] = (44, false),
        ['!'] = (30, true), ['@'] = (31, true), ['#'] = (32, true), ['$'] = (33, true), ['%'] = (34, true),
        ['^'] = (35, true), ['&'] = (36, true), ['*'] = (37, true), ['('] = (38, true), [')'] = (39, true),
        ['_'] = (45, true), ['+'] = (46, true), ['{'] = (47, true), ['}'] = (48, true), [':'] = (51, true),
        ['"'] = (52, true), ['|'] = (49, true), ['<'] = (54, true), ['>'] = (55, true), ['?'] = (56, true),
        ['~'] = (53, true),
      };
}
