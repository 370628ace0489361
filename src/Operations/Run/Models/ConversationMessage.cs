namespace BridaVan.Operations.Run.Models;

/// <summary>One row of a run's conversation as the log shows it: who it comes from, what it holds (an instruction,
/// narration, a notice, a tool call or its result), the act it belongs to and whether it was replayed from the cache.</summary>
public sealed record ConversationMessage(Role Role, object Content, int? ActId = null, bool Predicted = false);
