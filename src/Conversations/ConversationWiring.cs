using BridaVan.Statistics;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;

namespace BridaVan.Conversations;

/// <summary>
/// Optional wiring supplied when constructing a <see cref="Conversation" />.
/// </summary>
/// <param name="Callbacks">Optional callbacks to enhance step execution.</param>
/// <param name="ExtraHandlers">
/// Step handlers the agent registers alongside the conversation's default handler.
/// </param>
/// <param name="Logger">Logger used by the conversation.</param>
/// <param name="SecretVault">
/// Vault of secrets the agent can inject into tool calls. When null, a fresh empty vault is created.
/// </param>
/// <param name="Hooks">Observers notified about conversation activity. See <see cref="IAgentHooks" />.</param>
/// <param name="Statistics">Statistics tracker for this conversation. Internal to the SDK.</param>
/// <param name="ToolSource">
/// Builds the tool set the conversation offers each step, re-evaluated before every step. When null, the tools given
/// to the constructor serve every step for the whole conversation.
/// </param>
public sealed record ConversationWiring
{
  /// <inheritdoc cref="ConversationWiring" />
  public IReadOnlyList<IConversationCallback>? Callbacks { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  public IEnumerable<IStepHandler>? ExtraHandlers { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  public ILogger? Logger { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  public SecretVault? SecretVault { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  public IReadOnlyList<IAgentHooks>? Hooks { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  internal ConversationStatistics? Statistics { get; init; }

  /// <inheritdoc cref="ConversationWiring" />
  internal Func<ToolCollection>? ToolSource { get; init; }
}
