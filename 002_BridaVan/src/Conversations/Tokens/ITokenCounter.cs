using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Conversations.Tokens;

/// <summary>
/// Counts the number of tokens that a set of tools, system, and messages occupy.
/// </summary>
public interface ITokenCounter
{
    /// <summary>
    /// Counts the tokens for the given parts, omitting any part that is <c>null</c>.
    /// </summary>
    TokenCounts CountTokens(
        IReadOnlyList<ToolDefinition>? tools = null,
        SystemPrompt? system = null,
        IReadOnlyList<Message>? messages = null);
}
