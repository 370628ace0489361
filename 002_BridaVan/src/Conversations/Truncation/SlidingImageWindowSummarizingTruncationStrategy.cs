using BridaVan.Messages;
using BridaVan.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Conversations.Truncation;

/// <summary>
///     Experimental: summarizing truncation strategy with a sliding image window. For each full message we
///     - remove base64 images except the last n_images_to keep
///     - set a cache breakpoint on the last message where images were removed and on the last user message
///     The removed images are the oldest ones.
/// </summary>
public sealed class SlidingImageWindowSummarizingTruncationStrategy : SummarizingTruncationStrategy
{
    internal const string ImageRemovedPlaceholder = "[Screenshot removed to reduce message history length]";
    internal const string DocumentRemovedPlaceholder = "[PDF document removed to reduce message history length]";

    private readonly int _nImagesToKeep;
    /// <summary>
    /// Index in TruncatedHistory of the newest message that had media replaced. It persists across
    /// appends that remove nothing.
    /// </summary>
    private int? _imageRemovalBoundaryIndex;

    /// <param name="nImagesToKeep">
    ///     Number of base64 images to keep. This includes screenshots and images embedded in tool
    ///     results.
    /// </param>
    /// <param name="nMessagesToKeep">Number of recent messages to keep during summarization truncation.</param>
    /// <param name="maxMessages">Maximum number of messages before triggering truncation.</param>
    /// <param name="maxInputTokens">Maximum input tokens before triggering truncation.</param>
    /// <param name="truncationThreshold">Fraction of max tokens that triggers truncation.</param>
    /// <param name="summarizationProvider">Optional VLM provider for summarization. Defaults to the truncation provider.</param>
    /// <param name="logger">Optional logger for truncation diagnostics.</param>
    public SlidingImageWindowSummarizingTruncationStrategy(
        int nImagesToKeep = 3,
        int nMessagesToKeep = 10,
        int maxMessages = 100_000,
        int maxInputTokens = 200_000,
        double truncationThreshold = 0.56,
        IVlmProvider? summarizationProvider = null,
        ILogger? logger = null
    ) : base(
        nMessagesToKeep,
        maxMessages,
        maxInputTokens,
        truncationThreshold,
        summarizationProvider,
        logger
    )
    {
        _nImagesToKeep = nImagesToKeep;
        (logger ?? NullLogger.Instance).LogWarning(
            "{Strategy} is experimental and may change, misbehave or crash without warning. For production use, prefer SummarizingTruncationStrategy.",
            nameof(SlidingImageWindowSummarizingTruncationStrategy)
        );
    }

    /// <summary>
    /// Stripping runs first so the boundary index is current when breakpoints are placed.
    /// </summary>
    private protected override void AfterAppend()
    {
        RemoveImages();
        MoveCacheBreakpoints();
    }

    private void RemoveImages()
    {
        // Counts base64 images and all PDF documents, including those inside tool results; URL
        // images are not counted. Example: 5 counted with 3 to keep gives 2 to strip, taken from
        // the oldest messages.
        var imagesToStrip = TruncatedHistory.Sum(CountBase64Images) - _nImagesToKeep;
        if (imagesToStrip <= 0)
        {
            return;
        }

        // Walks oldest first. idx totals removals so far, and each message is asked for at most
        // the remainder.
        for (int idx = 0, i = 0; i < TruncatedHistory.Count && idx < imagesToStrip; i++)
        {
            var (updatedContent, removed) = StripBase64Images(TruncatedHistory[i].Content, imagesToStrip - idx);
            if (removed <= 0)
            {
                continue;
            }

            TruncatedHistory[i] = TruncatedHistory[i] with { Content = updatedContent };
            _imageRemovalBoundaryIndex = i;
            idx += removed;
        }
    }

    /// <summary>
    /// All breakpoints are cleared first, so at most two remain: the removal boundary and the last
    /// user message. These may be the same message.
    /// </summary>
    private void MoveCacheBreakpoints()
    {
        for (var i = 0; i < TruncatedHistory.Count; i++)
        {
            TruncatedHistory[i] = MessageCacheControl.ClearCacheControl(TruncatedHistory[i]);
        }

        // The bounds check skips an index that no longer fits the current history.
        if (_imageRemovalBoundaryIndex is { } boundaryIndex && boundaryIndex < TruncatedHistory.Count)
        {
            TruncatedHistory[boundaryIndex] =
                MessageCacheControl.SetCacheBreakpoint(TruncatedHistory[boundaryIndex]);
        }

        // Also set a breakpoint on the last user message
        for (var i = TruncatedHistory.Count - 1; i >= 0; i--)
        {
            if (TruncatedHistory[i].Role != Role.User)
            {
                continue;
            }

            TruncatedHistory[i] = MessageCacheControl.SetCacheBreakpoint(TruncatedHistory[i]);
            break;
        }
    }

    private protected override void AfterTruncate()
    {
        // After truncation the stored index may point at a different message, so it is dropped
        // until the next removal sets it.
        _imageRemovalBoundaryIndex = null;
    }

    internal static bool IsStrippableMedia(ContentBlock block)
    {
        // Documents count whatever their source; images only when base64.
        return block is ImageBlock { Source: Base64ImageSource } or DocumentBlock;
    }

    internal static int CountBase64Images(Message message)
    {
        var direct = message.Content.Count(IsStrippableMedia);
        var inToolResults = message.Content
            .OfType<ToolResultBlock>()
            .Sum(toolResult => toolResult.Content.Count(IsStrippableMedia));
        return direct + inToolResults;
    }

    /// <summary>
    /// The placeholder text tells PDFs apart from screenshots.
    /// </summary>
    private static TextBlock RemovalPlaceholder(ContentBlock block)
    {
        return new TextBlock
        {
            Text = block is DocumentBlock ? DocumentRemovedPlaceholder : ImageRemovedPlaceholder
        };
    }

    /// <summary>
    /// Replaces media with text placeholders, front to back, keeping block count and order.
    /// Example: maxToStrip 1 on [image, image] gives [placeholder, image] with Removed 1.
    /// </summary>
    internal static (IReadOnlyList<ContentBlock> Content, int Removed) StripBase64Images(
        IReadOnlyList<ContentBlock> content,
        int maxToStrip
    )
    {
        var removed = 0;
        var updated = new List<ContentBlock>();
        foreach (var block in content)
        {
            if (removed >= maxToStrip)
            {
                updated.Add(block);
                continue;
            }

            switch (block)
            {
                // Only tool results holding media are rebuilt. Others fall to default and, not
                // being media, are kept as they are.
                case ToolResultBlock { Content.Count: > 0 } result when result.Content.Any(IsStrippableMedia):
                    var innerNew = new List<ContentBlock>();
                    foreach (var inner in result.Content)
                    {
                        if (removed < maxToStrip && IsStrippableMedia(inner))
                        {
                            innerNew.Add(RemovalPlaceholder(inner));
                            removed++;
                        }
                        else
                        {
                            innerNew.Add(inner);
                        }
                    }

                    updated.Add(result with { Content = innerNew });
                    break;
                default:
                    if (IsStrippableMedia(block))
                    {
                        updated.Add(RemovalPlaceholder(block));
                        removed++;
                    }
                    else
                    {
                        updated.Add(block);
                    }

                    break;
            }
        }

        return (updated, removed);
    }
}
