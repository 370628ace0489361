namespace BridaVan.Operations.Run.Engine.Tools;

/// Suggested values for a configurable-tool field. Implemented by tools whose
/// field value should be offered from a closed set the tool owns.
public interface IConfigOptionsProvider
{
    /// The suggestion set for <paramref name="key"/>; empty when this tool has
    /// nothing to offer for that field.
    IReadOnlyList<string> ConfigOptionsFor(string key);
}
