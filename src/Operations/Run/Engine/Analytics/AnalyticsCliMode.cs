namespace BridaVan.Operations.Run.Engine.Analytics;

// The CLI window, a mode of the same Desktop binary. Carried on cli_command and on the
// per-run events of a CLI run.
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum AnalyticsCliMode {
	/// <summary>
	/// Carried on cli_command and on a CLI run's per-run events; desktop-started runs send null on
	/// those.
	/// </summary>
	Interactive,
	Ci
}
#pragma warning restore CA1027
