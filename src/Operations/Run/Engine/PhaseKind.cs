namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The stage phase a test settled in — which prerequisite phase actually ran at settlement.
/// </summary>
public enum PhaseKind {
	/// <summary>Prerequisite phase of the setup stage.</summary>
	Setup,
	/// <summary>The test phase itself.</summary>
	Test,
	/// <summary>Prerequisite phase of the teardown stage.</summary>
	Teardown
}
