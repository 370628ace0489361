namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// The verdict of a phase — what its pass just wrote, and therefore the phase's own
/// annotation on the item.
/// </summary>
public enum PhaseStatus {
	/// <summary>Settled and passed.</summary>
	Pass,
	/// <summary>Settled and failed (the verdict's fail label).</summary>
	Fail,
	/// <summary>Could not settle — an infrastructure error; the run halts.</summary>
	Blocked,
	/// <summary>Waved off unsettled; reruns on resume.</summary>
	Skipped
}
