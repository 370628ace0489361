using BridaVan.Models;
using BridaVan.Reporting;
using BridaVan.Tools;

namespace BridaVan.Conversations.Truncation;

/// <summary>
///     Context for creating truncation strategies.
///     Used by ConversationOptions to provide deferred configuration.
/// </summary>
public sealed record TruncationContext(
    IVlmProvider VlmProvider,
    IReporter Reporter,
    IReadOnlyList<IConversationCallback> Callbacks,
    ActOptions Options,
    ToolCollection Tools,
    SecretVault? SecretVault = null
);
