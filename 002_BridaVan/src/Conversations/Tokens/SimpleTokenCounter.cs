using System.Text.Json;
using BridaVan.Imaging;
using BridaVan.Messages;
using BridaVan.Tools;

namespace BridaVan.Conversations.Tokens;

/// <summary>
/// Rough token estimation without a real tokenizer.
/// Text is counted as chars / 3 by default.
/// Images use the vision-tokens formula when their dimensions can be read from the image data.
/// </summary>
public sealed class SimpleTokenCounter : ITokenCounter
{
    /// <summary>
    /// Assumed tokens per message beyond its text payload — the message role and content-block
    /// framing the model also sees.
    /// </summary>
    private const int MessageBaseTokens = 10;

    /// <summary>Assumed tokens per tool result beyond its nested content.</summary>
    private const int ToolResultBaseTokens = 20;

    /// <summary>
    /// Flat estimate for an image whose bytes we can't read.
    /// </summary>
    private const int UrlImageFallbackTokens = 5333;

    private readonly double _charsPerToken;

    public SimpleTokenCounter(double charsPerToken = 3.0) => _charsPerToken = charsPerToken;

    /// <summary>
    /// Returns an estimate of how many tokens the conversation will consume.
    /// Images are counted with the vision formula (width × height / 750) when the
    /// base64 data yields its dimensions, otherwise they're serialized as JSON text
    /// characters. Images without base64 data get a flat estimate.
    /// </summary>
    public TokenCounts CountTokens(
        IReadOnlyList<ToolDefinition>? tools = null,
        SystemPrompt? system = null,
        IReadOnlyList<Message>? messages = null
    )
    {
        var toolsTokens = tools is { Count: > 0 }
            ? CountString(JsonSerializer.Serialize(tools, BridaVanJsonContext.Default.IReadOnlyListToolDefinition))
            : 0;

        var systemTokens = system is not null
            ? CountString(system.ToString()!)
            : 0;

        // Evaluated lazily; TokenCounts turns it into a list, which is when every message is
        // actually counted.
        var messagesTokens = messages?.Select(CountMessageTokens) ?? [];

        return new TokenCounts(systemTokens, toolsTokens, messagesTokens);
    }

    private int CountMessageTokens(Message message)
    {
        // Each message costs at least 10 tokens, even an empty one, so the message limit and the
        // token limit both scale with message count.
        return MessageBaseTokens + message.Content.Sum(CountContentBlockTokens);
    }

    private int CountContentBlockTokens(ContentBlock block)
    {
        return block switch
        {
            ImageBlock image => CountImageBlockTokens(image),
            ToolResultBlock tr => ToolResultBaseTokens + tr.Content.Sum(CountContentBlockTokens),
            _ => CountString(JsonSerializer.Serialize(block, BridaVanJsonContext.Default.ContentBlock)),
        };
    }

    private int CountImageBlockTokens(ImageBlock block)
    {
        switch (block.Source)
        {
            case Base64ImageSource b64:
                {
                    var dims = ImageDimensions.TryGetFromBase64(b64.Data);
                    // Integer division: a 1000×750 image estimates to 1000 tokens, and anything
                    // under 750 pixels gives 0.
                    return dims is { } d
                        ? d.Width * d.Height / 750
                        : CountString(JsonSerializer.Serialize((ContentBlock)block, BridaVanJsonContext.Default.ContentBlock));
                }
            default:
                return UrlImageFallbackTokens;
        }
    }

    private int CountString(string value)
    {
        // Rounds down: a 10-character string at 3 chars per token counts as 3.
        return (int)(value.Length / _charsPerToken);
    }
}
