namespace BridaVan.DesignSystem;

/// <summary>
/// One selectable value offered by an editor or forms catalog.
/// </summary>
/// <typeparam name="TValue">The value committed to the editable model.</typeparam>
/// <param name="Value">The committed value.</param>
/// <param name="Label">The visible label.</param>
/// <param name="Tone">An optional semantic signal-tone variant.</param>
/// <param name="Hint">An optional short qualifier rendered beside the label.</param>
public sealed record Choice<TValue>(TValue Value, string Label, StatusTone? Tone = null, string? Hint = null,
    string? Description = null);
