using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Conversations.Tokens;

/// <summary>
/// Counts input tokens of an outgoing request (messages, system prompt and tools).
/// </summary>
public interface ITokenCounter
{
    /// <summary>
    /// Every argument is optional, so callers may count tools, the system prompt or messages
    /// separately or together.
    /// </summary>
    TokenCounts CountTokens(
        IReadOnlyList<ToolDefinition>? tools = null,
        SystemPrompt? system = null,
        IReadOnlyList<Message>? messages = null);
}
