using BridaVan.Messages;
using BridaVan.Models;
using BridaVan.Shared;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// A <see cref="SummarizingTruncationStrategy"/> that keeps heavy base64 media only for a sliding
/// window of the most recent images, replacing older media with short placeholders before summarization.
/// <para>
/// <b>Experimental:</b> images get removed before truncation so older large images are not sent to the
/// summarizing VLM. This strategy may change, misbehave or be removed.
/// For production use, prefer <see cref="SummarizingTruncationStrategy"/>.
/// </para>
/// </summary>
public sealed class SlidingImageWindowSummarizingTruncationStrategy : SummarizingTruncationStrategy
{
    /// <summary>
    /// Placeholder text inserted where an older screenshot image was removed.
    /// </summary>
    internal const string ImageRemovedPlaceholder =
        "[Screenshot removed to reduce message history length]";

    /// <summary>
    /// Placeholder text inserted where an older PDF document was removed.
    /// </summary>
    internal const string DocumentRemovedPlaceholder =
        "[PDF document removed to reduce message history length]";

    /// <summary>
    /// A non-positive value makes every strippable media block eligible for removal.
    /// </summary>
    private readonly int _nImagesToKeep;
    /// <summary>
    /// Index of the latest message that had media stripped; null until a removal happens or after a
    /// truncation rebuilds the list.
    /// </summary>
    private int? _imageRemovalBoundaryIndex;

    /// <summary>
    /// Initializes a new instance of the <see cref="SlidingImageWindowSummarizingTruncationStrategy"/> class.
    /// </summary>
    /// <param name="nImagesToKeep">
    /// The number of most recent images to keep. Older images are replaced with placeholders when messages are appended.
    /// </param>
    /// <param name="nMessagesToKeep">
    /// The number of most recent messages to keep uncompressed. Passed to <see cref="SummarizingTruncationStrategy"/>.
    /// </param>
    /// <param name="maxMessages">
    /// The maximum number of messages allowed before truncation is triggered. Passed to the base class.
    /// </param>
    /// <param name="maxInputTokens">
    /// The maximum input token count considered in inference. Used with <paramref name="truncationThreshold"/> to compute
    /// the absolute token limit — sum of static tokens (system prompt + tool definitions) and per-message token counts.
    /// </param>
    /// <param name="truncationThreshold">
    /// The fraction of <paramref name="maxInputTokens"/> at which truncation is triggered (0.0–1.0).
    /// </param>
    /// <param name="summarizationProvider">
    /// An optional separate VLM provider for summarization. If <c>null</c>, the agent's provider is used.
    /// </param>
    /// <param name="logger">
    /// An optional logger. When provided, a log warning is emitted about this strategy being experimental.
    /// </param>
    public SlidingImageWindowSummarizingTruncationStrategy(
        int nImagesToKeep = 3,
        int nMessagesToKeep = 10,
        int maxMessages = 100_000,
        int maxInputTokens = TruncationDefaults.MaxInputTokens,
        double truncationThreshold = TruncationDefaults.Threshold,
        IVlmProvider? summarizationProvider = null,
        ILogger? logger = null
    ) : base(
        nMessagesToKeep: nMessagesToKeep,
        maxMessages: maxMessages,
        maxInputTokens: maxInputTokens,
        truncationThreshold: truncationThreshold,
        summarizationProvider: summarizationProvider,
        logger: logger
    )
    {
        _nImagesToKeep = nImagesToKeep;
        (logger ?? NullLogger.Instance).LogWarning(
            "{Strategy} is experimental and may change, misbehave or crash without warning. For production use, prefer SummarizingTruncationStrategy.",
            nameof(SlidingImageWindowSummarizingTruncationStrategy)
        );
    }

    private protected override void AfterAppend()
    {
        // Images are stripped first so the breakpoint at the removal boundary lands on the
        // already-modified message.
        RemoveImages();
        MoveCacheBreakpoints();
    }

    private protected override void AfterTruncate()
    {
        // The stored index points into the old list, which truncation has replaced, so it must not
        // be reused.
        _imageRemovalBoundaryIndex = null;
    }

    /// <summary>
    /// Removes base64 images/documents from <see cref="SummarizingTruncationStrategy.TruncatedHistory"/>
    /// so at most <see cref="_nImagesToKeep"/> remain, starting with the oldest entries.
    /// </summary>
    private void RemoveImages()
    {
        // Example: 5 strippable items with 3 kept gives 2 to remove, taken from the oldest
        // messages first.
        var imagesToRemove = TruncatedHistory
            .Sum(CountBase64Images)
            - _nImagesToKeep;

        if (imagesToRemove <= 0)
        {
            return;
        }

        var removedImages = 0;
        // Stops early once enough media is removed, so newer messages keep their images.
        for (var messageIndex = 0; messageIndex < TruncatedHistory.Count && removedImages < imagesToRemove; messageIndex++)
        {
            var (modifiedContent, removed) = StripBase64Images(
                TruncatedHistory[messageIndex].Content,
                maxToStrip: imagesToRemove - removedImages
            );
            if (removed > 0)
            {
                TruncatedHistory[messageIndex] = TruncatedHistory[messageIndex] with { Content = modifiedContent };
                // Records the newest message touched, so the cache breakpoint marks where stripped
                // history ends.
                _imageRemovalBoundaryIndex = messageIndex;
                removedImages += removed;
            }
        }
    }

    /// <summary>
    /// Clears any stale cache marker across truncated messages, then sets a
    /// <see cref="CacheControl.Ephemeral"/> breakpoint on the message at the image-removal boundary
    /// when images were removed, and another one on the last user message.
    /// </summary>
    private void MoveCacheBreakpoints()
    {
        // Every marker is cleared first so at most the two breakpoints set below remain.
        for (var messageIndex = 0; messageIndex < TruncatedHistory.Count; messageIndex++)
        {
            TruncatedHistory[messageIndex] = MessageCacheControl.ClearCacheControl(TruncatedHistory[messageIndex]);
        }

        if (_imageRemovalBoundaryIndex is { } imageRemovalBoundaryIndex)
        {
            // Guards against an index past the end of the list.
            if (imageRemovalBoundaryIndex < TruncatedHistory.Count)
            {
                TruncatedHistory[imageRemovalBoundaryIndex] = MessageCacheControl.SetCacheBreakpoint(
                    TruncatedHistory[imageRemovalBoundaryIndex]
                );
            }
        }

        // Walks backwards so only the last user message receives the second breakpoint.
        for (var messageIndex = TruncatedHistory.Count - 1; messageIndex >= 0; messageIndex--)
        {
            if (TruncatedHistory[messageIndex].Role != MessageRole.User)
            {
                continue;
            }

            TruncatedHistory[messageIndex] = MessageCacheControl.SetCacheBreakpoint(
                TruncatedHistory[messageIndex]
            );
            return;
        }
    }

    /// <summary>
    /// Returns whether the given content block shape may be replaced by a text placeholder when trimming
    /// heavy media (currently base64 <see cref="ImageBlock"/> and any <see cref="DocumentBlock"/> only).
    /// </summary>
    internal static bool IsStrippableMedia(ContentBlock block) => block switch
    {
        ImageBlock { Source: Base64ImageSource } => true,
        DocumentBlock => true,
        _ => false
    };

    /// <summary>
    /// Counts base64 image blocks directly in the message plus base64 images nested in tool-result blocks.
    /// </summary>
    internal static int CountBase64Images(Message message) =>
        message.Content.Count(IsStrippableMedia)
        + message.Content
            .OfType<ToolResultBlock>()
            .Sum(toolResult =>
                toolResult.Content.Count(IsStrippableMedia)
            );

    /// <summary>
    /// Documents and images get different placeholder text so the model can tell what was removed.
    /// </summary>
    private static TextBlock RemovalPlaceholder(ContentBlock block) => new()
    {
        Text = block is DocumentBlock
            ? DocumentRemovedPlaceholder
            : ImageRemovedPlaceholder
    };

    internal static (IReadOnlyList<ContentBlock> modifiedContent, int removedImages) StripBase64Images(
        IReadOnlyList<ContentBlock> content,
        int maxToStrip
    )
    {
        var removed = 0;
        var modifiedContent = new List<ContentBlock>();
        // Replaces top-level media with a text placeholder and strips media nested directly in tool results.
        foreach (var block in content)
        {
            // Once the quota is used up, the remaining blocks are copied unchanged.
            if (removed >= maxToStrip)
            {
                modifiedContent.Add(block);
                continue;
            }

            if (IsStrippableMedia(block))
            {
                modifiedContent.Add(RemovalPlaceholder(block));
                removed++;
                continue;
            }

            // Only media directly inside a tool result is stripped; deeper nesting is not
            // searched.
            if (block is ToolResultBlock toolResult &&
                toolResult.Content.Any(IsStrippableMedia))
            {
                var newContent = new List<ContentBlock>();
                foreach (var trContent in toolResult.Content)
                {
                    // The quota is checked per nested block, so a tool result can be only partly
                    // stripped.
                    if (removed < maxToStrip && IsStrippableMedia(trContent))
                    {
                        newContent.Add(RemovalPlaceholder(trContent));
                        removed++;
                        continue;
                    }

                    newContent.Add(trContent);
                }

                modifiedContent.Add(toolResult with { Content = newContent });
                continue;
            }

            modifiedContent.Add(block);
        }

        return (modifiedContent, removed);
    }
}
