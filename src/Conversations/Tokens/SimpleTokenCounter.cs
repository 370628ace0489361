using System.Text.Json;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Conversations.Tokens;

/// <inheritdoc cref="ITokenCounter" />
public sealed class SimpleTokenCounter(
    double charsPerToken = 3.0
) : ITokenCounter
{
    /// <summary>
    /// A fixed overhead per message, added even when it has no content.
    /// </summary>
    private const int MessageBaseTokens = 10;
    private const int ToolResultBaseTokens = 20;
    private const int PixelsPerImageToken = 750;
    /// <summary>
    /// Used for URL images, whose pixel size is not read here.
    /// </summary>
    private const int UrlImageFallbackTokens = 5_333;

    /// <inheritdoc />
    public TokenCounts CountTokens(
        IReadOnlyList<ToolDefinition>? tools = default,
        SystemPrompt? system = null,
        IReadOnlyList<Message>? messages = null
    )
    {
        var toolBlocksTotalTokens = tools is { Count: > 0 }
            ? CountString(JsonSerializer.Serialize(tools, BridaVanJsonContext.Default.IReadOnlyListToolDefinition))
            : 0;
        var systemPromptTotalTokens = system is null ? 0 : CountString(system.ToString()!);
        // A null message list counts as zero message tokens.
        var messageTokens = messages?.Select(CountMessageTokens) ?? [];

        return new TokenCounts(
            system: systemPromptTotalTokens,
            tools: toolBlocksTotalTokens,
            messages: messageTokens
        );
    }

    /// <summary>
    /// Counts the input tokens for a single conversation message.
    /// </summary>
    private int CountMessageTokens(Message message) =>
        MessageBaseTokens + message.Content.Sum(CountContentBlockTokens);

    /// <summary>
    /// Counts the input tokens projected by a content block, including nested tool-result payloads
    /// and the image-specific estimate.
    /// </summary>
    private int CountContentBlockTokens(ContentBlock block) => block switch
    {
        ImageBlock image => CountImageBlockTokens(image),
        ToolResultBlock tr => ToolResultBaseTokens + tr.Content.Sum(CountContentBlockTokens),
        _ => CountString(JsonSerializer.Serialize(block, BridaVanJsonContext.Default.ContentBlock)),
    };

    /// <summary>
    /// Applies the pixel-based token estimate for base64 images, or a conservative fallback for URL images.
    /// </summary>
    private int CountImageBlockTokens(ImageBlock block)
    {
        if (block.Source is Base64ImageSource base64Image &&
            ImageDimensions.TryGetFromBase64(base64Image.Data) is { } dimensions)
        {
            // Example: a 1000 × 750 image is 750,000 pixels, or 1,000 tokens; integer division
            // drops any remainder.
            return dimensions.Width * dimensions.Height / PixelsPerImageToken;
        }

        return block.Source is Base64ImageSource
            // Falls back to the serialized length when the image dimensions cannot be read.
            ? CountString(JsonSerializer.Serialize(block, BridaVanJsonContext.Default.ContentBlock))
            : UrlImageFallbackTokens;
    }

    /// <summary>
    /// Estimates tokens for plain text using the configured characters-per-token ratio.
    /// </summary>
    private int CountString(string value) => (int)(value.Length / charsPerToken);
}
