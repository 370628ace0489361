namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// Which step of the getting-started checklist a transition is for.
/// </summary>
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum GettingStartedStepKind {
	/// <summary>
	/// One member per checklist step, in the checklist's order; the wire value is fixed by the
	/// shared dictionary.
	/// </summary>
	OpenTest,
	RunTest,
	PassTest,
	ViewResults
}
#pragma warning restore CA1027
