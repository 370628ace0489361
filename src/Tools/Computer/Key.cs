namespace BridaVan.Tools.Computer;

/// <summary>
/// A keyboard key by its name in the tools' key vocabulary: letters, digits, punctuation, the
/// named keys (<c>enter</c>, <c>pagedown</c>, <c>numpad_5</c>, …) and <c>f1</c> to <c>f24</c>.
/// The constructor refuses any other name with an <see cref="ArgumentException"/>.
/// </summary>
public sealed record Key
{
    public Key(string value)
    {
        if (value is null || !Names.Contains(value))
        {
            throw new ArgumentException($"Unknown key '{value}'.", nameof(value));
        }
        Value = value;
    }

    /// <summary>The key's name, as the model and the controller spell it.</summary>
    public string Value { get; }

    public override string ToString() => Value;

    /// <summary>Every key name, in the order the tool schemas list them.</summary>
    public static IReadOnlyList<string> AllNames { get; } =
    [
        .. "abcdefghijklmnopqrstuvwxyz0123456789".Select(c => c.ToString()),
        .. Enumerable.Range(1, 24).Select(n => $"f{n}"),
        "command", "alt", "control", "shift", "right_shift", "backspace", "delete", "enter", "tab",
        "escape", "up", "down", "right", "left", "home", "end", "pageup", "pagedown", "space",
        "numpad_lock", .. Enumerable.Range(0, 10).Select(n => $"numpad_{n}"),
        "numpad_+", "numpad_-", "numpad_*", "numpad_/", "numpad_.",
        .. "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~".Select(c => c.ToString()),
    ];

    private static readonly HashSet<string> Names = new(AllNames, StringComparer.Ordinal);
}
