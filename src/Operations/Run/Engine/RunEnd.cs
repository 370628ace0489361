namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// How a run ended as a whole — the outcome of its stages, reported to the UI's <c>End</c>.
/// </summary>
public enum RunEnd {
	/// <summary>All stages ran to completion.</summary>
	Completed,
	/// <summary>The user canceled.</summary>
	Canceled,
	/// <summary>A connected surface's setup failed.</summary>
	SetupFailed,
	/// <summary>The toolgraph could not be built.</summary>
	PlanFailed,
	/// <summary>The model could not be resolved.</summary>
	ModelFailed,
	/// <summary>An extension failed validation.</summary>
	ExtendingFailed,
	/// <summary>The device could not be created.</summary>
	DeviceFailed,
	/// <summary>A run pass failed mid-run.</summary>
	RunFailed,
	/// <summary>The Hub rejected the stored credentials (revoked or expired); sign in again.</summary>
	CredentialsRejected,
	Stopped,
	Succeeded,
	Stuck,
	Failed,
	Faulted,
	Aborted,
	Incomplete,
	Unstarted,
	Misconfigured,
	MissingCredential,
	NotLoggedIn,
	NotConnected,
	ExtensionProblem,
	PlanProblem,
	ModelProblem
}
