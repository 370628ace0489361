namespace BridaVan.Conversations.Tokens;

/// <summary>
/// Mutable bag of token counts that <see cref="ITruncationStrategy"/> implementations may
/// adjust as the history grows. The split keeps the request's fixed overhead — system prompt
/// and tools — separate from the per-message counts.
/// </summary>
public sealed class TokenCounts
{
    public TokenCounts(int system, int tools, IEnumerable<int> messages)
    {
        // Static is fixed at construction; only the per-message part changes afterwards.
        Static = system + tools;
        _messages = messages.ToList();
        Total = Static + _messages.Sum();
    }

    /// <summary>System prompt + tools — the request's fixed overhead.</summary>
    public int Static { get; }

    /// <summary>Static + per-message tokens.</summary>
    public int Total { get; private set; }

    private List<int> _messages;

    public void AppendMessageTokens(int tokens)
    {
        _messages.Add(tokens);
        Total += tokens;
    }

    public int RetrieveMessageTokens(int index)
    {
        return _messages[index];
    }

    public void ResetMessageTokens(IEnumerable<int> tokens)
    {
        _messages = tokens.ToList();
        // Total is computed again from scratch instead of adjusted, so it always equals Static
        // plus the new per-message sum.
        Total = Static + _messages.Sum();
    }
}
