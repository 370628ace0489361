namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Well-known <see cref="ChatEntry.Role"/> values emitted by an engine, and their display
/// nature. The set is open — a consumer falls back to a generic presentation for a role it
/// does not recognize — so losing the nature here produces a plain log line, not a lost one.
/// </summary>
public static class ChatRoles {
	/// <summary>A middle-pane utterance attributed by name (user speaking).</summary>
	public const string User = "User";
	/// <summary>A middle-pane utterance attributed by name (agent speaking).</summary>
	public const string AgentSpeaker = "AgentSpeaker";
	/// <summary>A middle-pane utterance attributed by name (persistence truncation).</summary>
	public const string Truncation = "truncation";
	/// <summary>A monitoring phase segment.</summary>
	public const string Phase = "phase";
	/// <summary>A monitoring phase-end segment.</summary>
	public const string PhaseEnd = "phase_end";
	/// <summary>A preformatted left line (system prompt).</summary>
	public const string SystemPrompt = "system_prompt";
	/// <summary>An error left line.</summary>
	public const string Error = "error";
	/// <summary>A notice left line.</summary>
	public const string Notice = "notice";
	/// <summary>A guidance left line.</summary>
	public const string Guidance = "guidance";
	/// <summary>
	/// A device target appeared on the home network (connect surface). The log tail reads as a
	/// plain notice line; a target chips view styles it as a signal.
	/// </summary>
	public const string TargetAdded = "target_added";
	/// <summary>A reachable device target whose link is ready to be promoted to a connection.</summary>
	public const string TargetReady = "target_ready";
	/// <summary>A connected device target whose link dropped (frozen screen until reconnect).</summary>
	public const string TargetLost = "target_lost";
	/// <summary>A device target's process exited and it left the registry.</summary>
	public const string TargetRemoved = "target_removed";
	/// <summary>
	/// A target's screen frame taken over the wire — the annotate surface's frozen per-target
	/// canvas source, pushed on target creation, connect, and refresh. Data-bearing: the log
	/// tail and audit sink drop it (a raw frame in a text tail would be MBs of base64), and the
	/// chips view routes it into the canvas store.
	/// </summary>
	public const string Screenshot = "screenshot";
	/// <summary>
	/// The surface's target switched (or cleared) — emitted only when the switch affects the
	/// primary target chips view; connecting a non-primary target emits only
	/// <see cref="TargetReady"/>, so a pane overlaid on the primary is never disturbed by it.
	/// </summary>
	public const string TargetSwitched = "target_switched";
	/// <summary>
	/// The agent began executing a stage — the boundary between stages of one turn.
	/// <b>Carries the one programmatic key on this surface:</b>
	/// <see cref="ChatEntry.NodeInstanceId"/> names the toolgraph node instance the stage runs,
	/// so a consumer can show where a run stands in its canvas. Only this entry carries the
	/// key; every other entry stays unkeyed prose. Not derived from the formatted stage text —
	/// the toolgraph cannot format database nodes, and the graph shape reaches a consumer
	/// freeform as data on the same entry (see <c>ChatViewModel.ToolGraph(Serialized)</c>).
	/// </summary>
	public const string Stage = "stage";
	/// <summary>
	/// The current stage finished its execution pass. Precedes the next <see cref="Stage"/>
	/// boundary when one immediately follows, and is the only end boundary of the last stage,
	/// which no <c>Stage</c> event closes; renders nothing by default (the consumer draws from the
	/// <c>Stage</c> boundaries alone).
	/// Nullable <see cref="ChatEntry.NodeInstanceId"/> names the node instance the stage
	/// <i>ran</i> — the TEARDOWN stage's execution lands after the validation loop
	/// (<see cref="RunStage.DeviceRelease"/>).
	/// </summary>
	public const string StageEnd = "stage_end";
	/// <summary>
	/// The effective callable surface of the turn — display name, description, validated input
	/// schema per tool, MCP-exposed with its name. Once per turn, first entry of the window;
	/// <b>data-bearing</b> (the schema is structured JSON), so the tail and audit drop it — the
	/// chips view reads the raw entry via <c>ToolingChanged</c>.
	/// </summary>
	public const string SurfaceTools = "surface_tools";
}
