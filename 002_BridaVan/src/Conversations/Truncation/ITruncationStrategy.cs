using BridaVan.Messages;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// Controls how a conversation's message history is shortened once it grows too long,
/// keeping both a prompt-cache-friendly view and a display/logging view in sync.
/// </summary>
/// <remarks>
/// Lifecycle expected by the conversation history platform:
/// <list type="number">
///   <item><description>
///     <see cref="Attach"/> — bind the strategy to a <see cref="TruncationContext"/>.
///   </description></item>
///   <item><description>
///     <see cref="Reset"/> — called by history when messages are replaced/cleared
///     (note: this may happen for reasons other than truncation; a naive implementation
///     that resets inside the strategy itself will wipe these lists unexpectedly —
///     prefer resetting only within <see cref="TruncateIfNeededAsync"/>).
///   </description></item>
///   <item><description>
///     <see cref="AppendMessage"/> — called for each new message.
///   </description></item>
///   <item><description>
///     <see cref="TruncateIfNeededAsync"/> — called to perform truncation; the strategy
///     talks to the conversation via the context passed to<see cref="Attach"/>
///     (retrieve truncated data, analyze/mutate it via <c>UpdateTruncationHistoryAsync</c>).
///   </description></item>
/// </list>
/// The two views are distinct: <see cref="FullMessages"/> is guaranteed to contain *all*
/// messages and is used for token counting and logging/display. The truncated view may
/// contain fewer messages once truncation has run and exposes a prompt-cache-friendly
/// limit via <see cref="TruncationContext.UpdateAllowedCacheControls"/>.
/// </remarks>
public interface ITruncationStrategy
{
    /// <summary>
    /// All messages, regardless of truncation.
    /// </summary>
    IReadOnlyList<Message> FullMessages { get; }

    /// <summary>
    /// The truncated (prompt-cache-friendly) messages. May be shorter than
    /// <see cref="FullMessages"/> once truncation has run.
    /// </summary>
    IReadOnlyList<Message> TruncatedMessages { get; }

    /// <summary>
    /// Attaches this strategy to the conversation behind the given context.
    /// </summary>
    void Attach(TruncationContext context);

    /// <summary>
    /// Replaces the tracked messages with the given list (e.g. when messages are cleared
    /// or replaced wholesale).
    /// </summary>
    void Reset(IReadOnlyList<Message> messages);

    /// <summary>
    /// Appends a single new message.
    /// </summary>
    void AppendMessage(Message message);

    /// <summary>
    /// Truncates if the strategy deems the current history too long. Implementations
    /// interact with the conversation exclusively through the context passed to
    /// <see cref="Attach"/>.
    /// </summary>
    ValueTask TruncateIfNeededAsync(CancellationToken cancellationToken = default);
}
