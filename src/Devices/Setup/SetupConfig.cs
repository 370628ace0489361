using BridaVan.Configuration;

namespace BridaVan.Devices.Setup;

/// <summary>
/// The "setup" section: the setups' own parts (<c>android</c>, <c>agentOs</c>) sit under it; it
/// holds no settings of its own.
/// </summary>
[ConfigKey("setup")]
public sealed record SetupConfig : IConfigPart<BridaVanConfig>;
