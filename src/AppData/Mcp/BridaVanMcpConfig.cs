using BridaVan.Configuration;
using BridaVan.Persistence;
using System.ComponentModel;

namespace BridaVan.AppData.Mcp;

/// <summary>
/// Stored only at user scope.
/// </summary>
[ConfigKey("bridavanMcp")]
[Scopes(PersistenceScope.User, Default = PersistenceScope.User)]
public sealed record BridaVanMcpConfig : IConfigPart<BridaVanConfig>
{
	/// <summary>
	/// Must be set explicitly; a missing value leaves it false, so agent access stays off.
	/// </summary>
	[Description("Whether AI agents may use BridaVan through bridavan mcp (BridaVan MCP). Off by default.")]
	[Explicit]
	public bool Enabled { get; init; }
}
