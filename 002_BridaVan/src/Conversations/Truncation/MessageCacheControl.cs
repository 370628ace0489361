using System.Diagnostics.CodeAnalysis;
using BridaVan.Messages;

namespace BridaVan.Conversations.Truncation;

[SuppressMessage("ReSharper", "ReturnTypeCanBeEnumerable.Global")]
internal static class MessageCacheControl
{
    /// <summary>
    /// Returns the same instance when no block carries cache control, including blocks nested one
    /// level inside tool results.
    /// </summary>
    public static Message ClearCacheControl(Message message)
    {
        var hasCacheControl = message.Content.Any(HasAnyCacheControl);

        if (!hasCacheControl)
        {
            return message;
        }

        List<ContentBlock> clonedContent = [];
        clonedContent.AddRange(message.Content.Select(ClearBlockCacheControl));
        var clonedMessage = message with { Content = clonedContent };
        return clonedMessage;
    }

    /// <summary>
    /// Marks only the last block, and only when it is a cacheable type without existing cache
    /// control. Otherwise, and for empty content, the input is returned unchanged.
    /// </summary>
    public static Message SetCacheBreakpoint(Message message)
    {
        if (message.Content.Count == 0)
        {
            return message;
        }

        var content = message.Content;
        var last = content[^1];
        if (!IsCacheableBlock(last) || last.CacheControl is not null)
        {
            return message;
        }

        // The edit goes into a fresh array so the input message's content is left untouched.
        var newContent = message.Content.ToArray();
        newContent[^1] = last with { CacheControl = CacheControl.Ephemeral };
        return message with { Content = newContent };
    }

    private static bool IsCacheableBlock(ContentBlock block)
    {
        return block is TextBlock or ImageBlock or ToolResultBlock or ToolUseBlock;
    }

    private static bool HasAnyCacheControl(ContentBlock block)
    {
        if (block.CacheControl != null)
        {
            return true;
        }

        if (block is ToolResultBlock toolResultBlock)
        {
            return toolResultBlock.Content.Any(nested => nested.CacheControl is not null);
        }

        return false;
    }

    private static ContentBlock ClearBlockCacheControl(ContentBlock block)
    {
        // Nested blocks of a tool result carry their own cache control, so both the result and its
        // children are cleared.
        if (block is ToolResultBlock toolResultBlock)
        {
            List<ContentBlock> clonedContent = [];
            clonedContent.AddRange(toolResultBlock.Content.Select(nested => nested with { CacheControl = null }));
            var clonedToolResult = toolResultBlock with { CacheControl = null, Content = clonedContent };
            return clonedToolResult;
        }

        // Block types that never hold a breakpoint are returned unchanged.
        if (!IsCacheableBlock(block))
        {
            return block;
        }

        return block with { CacheControl = null };
    }
}
