using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Converts <see cref="Key"/>s and <see cref="ModifierKeys"/> to playwright key names.
/// </summary>
internal static class PlaywrightKeyConverter
{
    private const string ShiftKey = "Shift";

    internal static string Convert(string key)
    {
        if (KeyMap.TryGetValue(key, out var mapped))
        {
            return mapped;
        }

        // function keys f1..f24 need a capital F to be valid playwright key names
        if (key.Length > 1 && key[0] == 'f' && key[1..].All(char.IsAsciiDigit))
        {
            // For example "f12" becomes "F12".
            return key.ToUpperInvariant();
        }

        // everything else (a-z, digits, punctuation) already is playwright's name for the key
        return key;
    }

    internal static string Convert(Key key)
    {
        return Convert(key.Value);
    }

    /// <summary>
    /// Expands a modifier flags value into the individual playwright modifier names.
    /// </summary>
    internal static IReadOnlyList<string> ConvertModifiers(ModifierKeys modifiers)
    {
        var names = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Command))
        {
            names.Add("Meta");
        }

        if (modifiers.HasFlag(ModifierKeys.Alt))
        {
            names.Add("Alt");
        }

        if (modifiers.HasFlag(ModifierKeys.Control))
        {
            names.Add("Control");
        }

        // Shift and RightShift both map to the one Shift name, so with both flags set "Shift"
        // appears twice in the list.
        if (modifiers.HasFlag(ModifierKeys.Shift))
        {
            names.Add(ShiftKey);
        }

        if (modifiers.HasFlag(ModifierKeys.RightShift))
        {
            names.Add(ShiftKey);
        }

        return names;
    }

    /// <summary>
    /// Lookups are case-sensitive with the default comparer, so only these exact lower-case names
    /// are mapped; right_shift collapses to Shift, and space maps to a literal space character.
    /// </summary>
    private static readonly Dictionary<string, string> KeyMap = new()
    {
        { "command", "Meta" },
        { "alt", "Alt" },
        { "control", "Control" },
        { "shift", "Shift" },
        { "right_shift", "Shift" },
        { "backspace", "Backspace" },
        { "delete", "Delete" },
        { "enter", "Enter" },
        { "tab", "Tab" },
        { "escape", "Escape" },
        { "up", "ArrowUp" },
        { "down", "ArrowDown" },
        { "right", "ArrowRight" },
        { "left", "ArrowLeft" },
        { "home", "Home" },
        { "end", "End" },
        { "pageup", "PageUp" },
        { "pagedown", "PageDown" },
        { "numpad_lock", "NumLock" },
        { "numpad_0", "Numpad0" },
        { "numpad_1", "Numpad1" },
        { "numpad_2", "Numpad2" },
        { "numpad_3", "Numpad3" },
        { "numpad_4", "Numpad4" },
        { "numpad_5", "Numpad5" },
        { "numpad_6", "Numpad6" },
        { "numpad_7", "Numpad7" },
        { "numpad_8", "Numpad8" },
        { "numpad_9", "Numpad9" },
        { "numpad_+", "NumpadAdd" },
        { "numpad_-", "NumpadSubtract" },
        { "numpad_*", "NumpadMultiply" },
        { "numpad_/", "NumpadDivide" },
        { "numpad_.", "NumpadDecimal" },
        { "space", " " },
    };
}
