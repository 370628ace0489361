using BridaVan.Messages;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// Decides what the model is allowed to see of the conversation history.
/// <see cref="FullMessages"/> holds the full sequence; <see cref="TruncatedMessages"/>
/// is the view given to the model.
/// </summary>
public interface ITruncationStrategy
{
    /// <summary>Full, uncompressed history.</summary>
    IReadOnlyList<Message> FullMessages { get; }

    /// <summary>The history given to the model this turn.</summary>
    IReadOnlyList<Message> TruncatedMessages { get; }

    /// <summary>
    /// Wires this strategy to the given truncation context.
    /// </summary>
    void Attach(TruncationContext context);

    /// <summary>
    /// Called with the seed messages of the conversation.
    /// </summary>
    void Reset(IReadOnlyList<Message> messages);

    /// <summary>Appends a message to the history.</summary>
    void AppendMessage(Message message);

    /// <summary>
    /// Truncates the history given to the model if needed.
    /// </summary>
    ValueTask TruncateIfNeededAsync(CancellationToken cancellationToken = default);
}
