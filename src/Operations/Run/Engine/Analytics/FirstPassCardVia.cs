namespace BridaVan.Operations.Run.Engine.Analytics;

/// <summary>
/// How the getting-started first-pass card was retired.
/// </summary>
#pragma warning disable CA1027 // fixed shared wire dictionary
public enum FirstPassCardVia {
	/// <summary>
	/// PlanCreated retires the card by creating a plan; Dismiss retires it by hand.
	/// </summary>
	PlanCreated,
	Dismiss
}
#pragma warning restore CA1027
