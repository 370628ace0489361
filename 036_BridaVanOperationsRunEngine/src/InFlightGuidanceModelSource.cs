namespace BridaVan.Operations.Run.Engine;

using BridaVan.Models;

/// <summary>
/// Resolves the model used for guidance during a run, given the conversation so far.
/// </summary>
public delegate Task<IVlmProvider> InFlightGuidanceModelSource(ConversationBuffer buffer);
