using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// This kind has no fields of its own: Tab stays Other and only Tuning can be set.
/// </summary>
[ConfigVariant(Kind)]
public sealed record BridaVanProvider : ProviderDefinition
{
    /// <summary>
    /// The kind's value in a configuration's <c>kind</c> —
    /// <c>providers[bridavan].kind = bridavan</c>.
    /// </summary>
    public const string Kind = "bridavan";
}
