namespace BridaVan.Operations.Run.Engine.Analytics;

// Model family carried by a run. The wire value is the lowercase string; other is the
// catch-all.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum BridaVanModelFamily {
	/// <summary>
	/// Wire values are the lowercase member names; Other catches any family not listed here.
	/// </summary>
	Sonnet,
	Opus,
	Haiku,
	Gemini,
	Other
}
#pragma warning restore CA1027
