using System.Collections.Generic;
using System.Linq;

namespace BridaVan.Conversations.Tokens;

/// <summary>
/// The tokens the model will consume from the conversation up to now.
/// </summary>
public sealed class TokenCounts
{
    /// <summary>
    /// The concatenated tokens for tools and system combined.
    /// </summary>
    public int Static { get; }

    /// <summary>
    /// The total concatenated tokens for all messages plus the <see cref="Static"/> tokens.
    /// </summary>
    public int Total { get; private set; }

    /// <inheritdoc cref="TokenCounts" />
    public TokenCounts(
        int system,
        int tools,
        IEnumerable<int> messages
    )
    {
        // Static is set once here; later message updates never change it.
        Static = system + tools;
        // The list is copied so later appends do not change the caller's sequence.
        _messages = messages.ToList();
        Total = Static + _messages.Sum();
    }

    /// <summary>
    /// Appends a newly added messages token count.
    /// </summary>
    public void AppendMessageTokens(int tokens)
    {
        _messages.Add(tokens);
        // Total is kept in step with the list so it never needs a full re-sum on append.
        Total += tokens;
    }

    /// <summary>
    /// Retrieves a messages token count at the given index.
    /// </summary>
    public int RetrieveMessageTokens(int index) => _messages[index];

    /// <summary>
    /// Resets per-message token buckets after truncation and recalculates <see cref="Total"/>.
    /// </summary>
    public void ResetMessageTokens(IEnumerable<int> tokens)
    {
        _messages = tokens.ToList();
        // Recomputing from Static keeps Total consistent after the per-message list is replaced.
        Total = Static + _messages.Sum();
    }

    /// <summary>
    /// Per-message token estimates aligned with the current truncated history.
    /// </summary>
    private List<int> _messages;
}
