namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Well-known <see cref="ChatEntry.Source"/> namespaces. The value names the component that
/// emitted the entry; <c>Kind</c> names the kind within it. 
/// </summary>
public static class ChatSources {
	/// <summary>The plan-run window (monitoring, verdict, cleanup).</summary>
	public const string Run = "run";
	/// <summary>The agent chat window (conversation, guidance queue); sends and cancels are user-sourced and carry no entry.</summary>
	public const string Agent = "agent";
	/// <summary>The click-to-annotate surface (chip management; screenshot and vector payloads there).</summary>
	public const string Surface = "surface";
}
