using SdkKey = BridaVan.Tools.Computer.Key;
using SdkModifierKeys = BridaVan.Tools.Computer.ModifierKeys;
using SdkMouseButton = BridaVan.Tools.Computer.MouseButton;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Maps driver-level input values onto the computer-tool input types.
/// </summary>
internal static class SdkInputMapping
{
    /// <summary>
    /// An enum value outside the three buttons is a programming error, so it throws
    /// ArgumentOutOfRangeException rather than DeviceArgumentException.
    /// </summary>
    public static SdkMouseButton MapButton(MouseButton button) => button switch
    {
        MouseButton.Left => SdkMouseButton.Left,
        MouseButton.Middle => SdkMouseButton.Middle,
        MouseButton.Right => SdkMouseButton.Right,
        _ => throw new ArgumentOutOfRangeException(nameof(button), button, null),
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "Left" is rejected.
    /// </summary>
    public static SdkMouseButton MapButton(string button) => button switch
    {
        "left" => SdkMouseButton.Left,
        "middle" => SdkMouseButton.Middle,
        "right" => SdkMouseButton.Right,
        _ => throw new DeviceArgumentException($"Unknown mouse button: {button}", null),
    };

    public static SdkKey MapKey(string key)
    {
        try
        {
            return new SdkKey(key);
        }
        catch (ArgumentException e)
        {
            // The message and inner exception are kept, so callers see one exception type for all
            // bad input.
            throw new DeviceArgumentException(e.Message, e);
        }
    }

    public static SdkModifierKeys MapModifiers(IReadOnlyList<string>? modifiers)
    {
        // Null and empty both mean "no modifiers" (the default value).
        if (modifiers == null || modifiers.Count == 0)
            return default;

        SdkModifierKeys result = default;
        foreach (var modifier in modifiers)
        {
            // Names are OR-combined, so a repeated name has no extra effect. One unknown name
            // fails the whole call.
            result |= modifier switch
            {
                "command" => SdkModifierKeys.Command,
                "alt" => SdkModifierKeys.Alt,
                "control" => SdkModifierKeys.Control,
                "shift" => SdkModifierKeys.Shift,
                "right_shift" => SdkModifierKeys.RightShift,
                _ => throw new DeviceArgumentException($"Unknown modifier key: {modifier}", null),
            };
        }
        return result;
    }
}
