using System.Collections.Immutable;

namespace BridaVan.Configuration;

/// <summary>
/// <paramref name="Sections"/> are each <c>IBridaVanConfig</c> deserialized.
/// </summary>
internal sealed record ConfigResolved(
    ImmutableDictionary<string, IBridaVanConfig> Sections,
    ImmutableList<ConfigError> Warnings
);
