using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Tools.Computer;

namespace BridaVan.Devices.Drivers;

/// <summary>
/// Maps the agentOS input vocabulary (mouse buttons, keys, modifier keys)
/// to the SDK's <see cref="MouseButton"/>, <see cref="Key"/> and
/// <see cref="ModifierKeys"/> values.
/// </summary>
public static class SdkInputMapping
{
    /// <summary>
    /// Enum overload of the button mapping. Values outside Left, Middle and Right throw
    /// ArgumentOutOfRangeException, not DeviceArgumentException, so callers see a programming error
    /// rather than a caller error.
    /// </summary>
    public static MouseButton MapButton(Devices.Declarations.MouseButton button)
    {
        return button switch
        {
            Devices.Declarations.MouseButton.Left => MouseButton.ButtonLeft,
            Devices.Declarations.MouseButton.Middle => MouseButton.ButtonMiddle,
            Devices.Declarations.MouseButton.Right => MouseButton.ButtonRight,
            _ => throw new ArgumentOutOfRangeException(nameof(button), button, null),
        };
    }

    /// <summary>
    /// Translate the agentOS <c>mouse_down</c> / <c>mouse_up</c> button
    /// string (<c>"left"</c> | <c>"middle"</c> | <c>"right"</c>) to the
    /// SDK <see cref="MouseButton"/>. Unknown values are a caller error
    /// and raise a <see cref="DeviceArgumentException"/>.
    /// </summary>
    public static MouseButton MapButton(string button)
    {
        // Matching is exact and case-sensitive, so "Left" or " left" is rejected, and a null
        // string falls to the throwing arm.
        return button switch
        {
            "left" => MouseButton.ButtonLeft,
            "middle" => MouseButton.ButtonMiddle,
            "right" => MouseButton.ButtonRight,
            _ => throw new DeviceArgumentException($"Unknown mouse button: {button}"),
        };
    }

    /// <summary>
    /// Translate the agentOS <c>key</c> string to the agent-sdk
    /// <see cref="Tools.Computer.Key"/>. Keys the SDK rejects are caller
    /// errors and raise a <see cref="DeviceArgumentException"/>.
    /// </summary>
    public static Key MapKey(string key)
    {
        // The SDK Key constructor validates the name, and its ArgumentException is rewrapped so
        // callers only need to handle DeviceArgumentException. The original stays as the inner
        // exception.
        try
        {
            return new Key(key);
        }
        catch (ArgumentException ex)
        {
            throw new DeviceArgumentException(ex.Message, ex);
        }
    }

    /// <summary>
    /// Translate the agentOS modifier list (strings such as
    /// <c>"control"</c> / <c>"shift"</c> / <c>"right_shift"</c> /
    /// <c>"alt"</c> / <c>"command"</c>) into a combined
    /// <see cref="ModifierKeys"/> bitmask. Unknown modifier names are a
    /// caller error. Case-sensitive.
    /// </summary>
    public static ModifierKeys MapModifiers(IReadOnlyList<string>? modifiers)
    {
        // Null and empty both mean no modifiers, so callers may omit the list entirely.
        if (modifiers is null || modifiers.Count == 0)
        {
            return ModifierKeys.None;
        }

        var result = ModifierKeys.None;
        foreach (var modifier in modifiers)
        {
            // Flags are OR-ed together, so a repeated name is harmless. For example, ["shift",
            // "shift", "alt"] yields Shift | Alt. One unknown name throws and discards the whole
            // list.
            result |= modifier switch
            {
                "command" => ModifierKeys.Command,
                "alt" => ModifierKeys.Alt,
                "control" => ModifierKeys.Control,
                "shift" => ModifierKeys.Shift,
                "right_shift" => ModifierKeys.RightShift,
                _ => throw new DeviceArgumentException($"Unknown modifier key: {modifier}"),
            };
        }

        return result;
    }
}
