using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// A precondition on a value given at a JSON path. The condition is fulfilled when the value at
/// <see cref="Path"/> is one of the accepted values.
/// </summary>
/// <param name="Path">The dot-separated path to the JSON container whose value is checked (e.g. <c>version.language</c>).</param>
/// <param name="Value">The primary accepted value at <paramref name="Path"/>.</param>
public sealed record ConfigCondition(string Path, string Value)
{
    /// <summary>Further accepted values; the condition is fulfilled when one of them is present at <see cref="Path"/>.</summary>
    public IReadOnlyList<string> Others { get; init; } = [];

    /// <summary>All accepted values, the primary <see cref="Value"/> first; the condition is
    /// fulfilled when one of them is present at <see cref="Path"/>.</summary>
    public IEnumerable<string> GetValues() => [Value, .. Others];

    /// <summary>Splits <see cref="Path"/> into its dot-separated segments.</summary>
    /// <returns>The dot-separated path segments.</returns>
    public string[] GetSegments() => Path.Split('.');

    /// <summary>
    /// Determines whether this condition is fulfilled in the given JSON object, i.e. whether the
    /// string value at <see cref="Path"/> is one of <see cref="GetValues"/>.
    /// </summary>
    /// <param name="root">The JSON object that the path is resolved in.</param>
    /// <returns><see langword="true"/> when the condition is fulfilled; <see langword="false"/> otherwise.</returns>
    public bool HoldsIn(JsonObject root) => JsonPath.Get(root, GetSegments()) is JsonValue value && value.TryGetValue(out string? actual) && GetValues().Contains(actual, StringComparer.Ordinal);

    /// <summary>Compares path, primary value and the further accepted values element by element.</summary>
    /// <param name="other">The condition to compare with.</param>
    /// <returns><see langword="true"/> when both conditions are equal; <see langword="false"/> otherwise.</returns>
    public bool Equals(ConfigCondition? other) => other is not null && Path == other.Path && Value == other.Value && Others.SequenceEqual(other.Others);

    /// <inheritdoc/>
    public override int GetHashCode() => HashCode.Combine(Path, Value, Others.Count);

    /// <inheritdoc/>
    public override string ToString() => $"{Path} is {string.Join(" or ", GetValues())}";
}
