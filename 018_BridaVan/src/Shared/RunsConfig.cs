using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// The "runs" section, which holds no settings of its own.
/// </summary>
[ConfigKey("runs")]
public sealed record RunsConfig : IConfigPart<BridaVanConfig>;
