namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Which stage a <c>Stage</c> boundary marks — the agent-chat's one programmatic key.
/// TEARDOWN is the stage whose execution still lands after the validation loop, so it must be
/// named rather than read from graph membership (see <see cref="ChatRoles.Stage"/>).
/// </summary>
public enum RunStage {
	/// <summary>The device-setup stage.</summary>
	Device,
	/// <summary>The tools/target stage — including a loop of them.</summary>
	Tools,
	/// <summary>The device-release stage — the TEARDOWN node's boundary.</summary>
	DeviceRelease,
	/// <summary>Attaching a tool source.</summary>
	Attach
}
