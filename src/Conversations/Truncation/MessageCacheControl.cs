using BridaVan.Messages;

namespace BridaVan.Conversations.Truncation;

/// <summary>
/// Helpers for moving the prompt-cache breakpoint between messages.
/// </summary>
internal static class MessageCacheControl
{
    /// <summary>
    /// Removes all cache markers from the message and from any cacheable content nested inside it.
    /// </summary>
    public static Message ClearCacheControl(Message message)
    {
        // Returning the same instance when nothing carries a marker avoids allocating a new
        // message on every append.
        if (!message.Content.Any(HasAnyCacheControl))
        {
            return message;
        }

        return message with
        {
            Content = [.. message.Content.Select(ClearBlockCacheControl)]
        };
    }

    /// <summary>
    /// Marks the last content block of the message as a cache breakpoint when it is cacheable
    /// and does not carry a marker yet.
    /// </summary>
    public static Message SetCacheBreakpoint(Message message)
    {
        // An empty message has no block to mark, so it is returned unchanged.
        if (message.Content.Count == 0)
        {
            return message;
        }

        var lastIndex = message.Content.Count - 1;
        var lastBlock = message.Content[lastIndex];
        // Non-cacheable blocks are left alone, and an existing marker is kept rather than
        // rewritten.
        if (!IsCacheableBlock(lastBlock) || lastBlock.CacheControl is not null)
        {
            return message;
        }

        // The content is copied to an array so the original message's list is never mutated.
        var content = message.Content.ToArray();
        content[lastIndex] = lastBlock with { CacheControl = CacheControl.Ephemeral };
        return message with { Content = content };
    }

    /// <summary>
    /// Returns whether a content block can carry a cache marker on the wire.
    /// </summary>
    private static bool IsCacheableBlock(ContentBlock block) => block is
        TextBlock or
        ImageBlock or
        ToolResultBlock or
        ToolUseBlock;

    /// <summary>
    /// Returns whether a content block or one nested tool-result block has a cache marker.
    /// </summary>
    private static bool HasAnyCacheControl(ContentBlock block) =>
        block.CacheControl is not null ||
        (block is ToolResultBlock toolResult &&
            toolResult.Content.Any(nested => nested.CacheControl is not null));

    /// <summary>
    /// Returns a copy of the block with cache markers removed, including tool-result children.
    /// </summary>
    private static ContentBlock ClearBlockCacheControl(ContentBlock block)
    {
        // Only tool results have nested blocks to clear; other non-cacheable blocks are returned
        // as they are.
        if (block is not ToolResultBlock toolResult)
        {
            return IsCacheableBlock(block)
                ? block with { CacheControl = null }
                : block;
        }

        // Nested blocks are cleared without the cacheable check, since tool-result children are
        // cleared unconditionally.
        return toolResult with
        {
            CacheControl = null,
            Content = [.. toolResult.Content.Select(nested => nested with { CacheControl = null })]
        };
    }
}
