using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Translates BridaVan-style key and modifier names into Playwright key names.
/// </summary>
internal static class PlaywrightKeyConverter
{
    /// <summary>
    /// Both "shift" and "right_shift" map to "Shift", so the left and right keys produce the same
    /// Playwright key.
    /// </summary>
    private static readonly Dictionary<string, string> KeyMap = new(StringComparer.Ordinal)
    {
        ["command"] = "Meta",
        ["alt"] = "Alt",
        ["control"] = "Control",
        ["shift"] = "Shift",
        ["right_shift"] = "Shift",
        ["backspace"] = "Backspace",
        ["delete"] = "Delete",
        ["enter"] = "Enter",
        ["tab"] = "Tab",
        ["escape"] = "Escape",
        ["up"] = "ArrowUp",
        ["down"] = "ArrowDown",
        ["right"] = "ArrowRight",
        ["left"] = "ArrowLeft",
        ["home"] = "Home",
        ["end"] = "End",
        ["pageup"] = "PageUp",
        ["pagedown"] = "PageDown",
        ["numpad_lock"] = "NumLock",
        ["numpad_0"] = "Numpad0",
        ["numpad_1"] = "Numpad1",
        ["numpad_2"] = "Numpad2",
        ["numpad_3"] = "Numpad3",
        ["numpad_4"] = "Numpad4",
        ["numpad_5"] = "Numpad5",
        ["numpad_6"] = "Numpad6",
        ["numpad_7"] = "Numpad7",
        ["numpad_8"] = "Numpad8",
        ["numpad_9"] = "Numpad9",
        ["numpad_+"] = "NumpadAdd",
        ["numpad_-"] = "NumpadSubtract",
        ["numpad_*"] = "NumpadMultiply",
        ["numpad_/"] = "NumpadDivide",
        ["numpad_."] = "NumpadDecimal",
        ["space"] = " "
    };

    internal static string Convert(string key)
    {
        // The lookup is ordinal and case sensitive, so only the lowercase names listed here are
        // mapped.
        if (KeyMap.TryGetValue(key, out var mapped))
        {
            return mapped;
        }

        // Numeric function keys (f1..f24) need uppercasing for Playwright.
        if (key.Length > 1 && key[0] == 'f' && key[1..].All(char.IsAsciiDigit))
        {
            return key.ToUpperInvariant();
        }

        // Names with no mapping are handed to Playwright as they are, so single characters and
        // names already in Playwright form still work.
        return key;
    }

    internal static string Convert(Key key) => Convert(key.Value);

    internal static IReadOnlyList<string> ConvertModifiers(ModifierKeys modifiers)
    {
        var result = new List<string>();
        // The order is fixed at Command, Alt, Control, Shift, whatever order the flags were set
        // in.
        if (modifiers.HasFlag(ModifierKeys.Command))
        {
            result.Add("Meta");
        }
        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            result.Add("Alt");
        }
        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            result.Add("Control");
        }
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            result.Add("Shift");
        }
        // When both Shift flags are set, "Shift" is added twice, so the list can contain
        // duplicates.
        if (modifiers.HasFlag(ModifierKeys.RightShift))
        {
            result.Add("Shift");
        }
        return result;
    }
}
