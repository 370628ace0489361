using BridaVan.Messages;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ContentBlock = BridaVan.Messages.ContentBlock;

namespace BridaVan.Tools.Mcp;

/// <summary>
/// Converts MCP content into agent content blocks. PDF resources become <see cref="DocumentBlock"/>s,
/// supported images become <see cref="ImageBlock"/>s, text becomes <see cref="TextBlock"/>s;
/// unknown or unsupported media are logged and dropped.
/// </summary>
internal static class McpContentConverter
{
    /// <summary>
    /// 32 MiB cap on decoded PDF size; larger documents are dropped.
    /// </summary>
    private const long MaxPdfSizeBytes = 32L * 1024 * 1024;

    internal static IReadOnlyList<ContentBlock> ToContentBlocks(
        string toolName,
        IEnumerable<ModelContextProtocol.Protocol.ContentBlock>? content,
        ILogger logger)
    {
        List<ContentBlock> blocks = [];
        // A null content list yields no blocks rather than an error.
        foreach (ModelContextProtocol.Protocol.ContentBlock block in content ?? [])
        {
            switch (block)
            {
                case TextContentBlock text:
                    blocks.Add(new TextBlock { Text = text.Text });
                    break;

                // Only PNG, JPEG, GIF and WebP images match here; other image types fall through
                // to the next case and are logged.
                case ImageContentBlock image when ToMediaType(image.MimeType) is { } mediaType:
                    blocks.Add(new ImageBlock
                    {
                        Source = new Base64ImageSource
                        {
                            // MCP `blob` fields carry base64-encoded data inside a JSON string.
                            Data = System.Text.Encoding.UTF8.GetString(image.Data.Span),
                            MediaType = mediaType,
                        },
                    });
                    break;

                case ImageContentBlock image:
                    logger.LogWarning("MCP tool {ToolName} returned an image with unsupported media type {MediaType}; skipping it", toolName, image.MimeType);
                    break;

                case EmbeddedResourceBlock embedded:
                    ContentBlock? resourceBlock = ConvertResource(toolName, embedded.Resource, logger);
                    if (resourceBlock is not null)
                    {
                        blocks.Add(resourceBlock);
                    }

                    break;

                default:
                    logger.LogWarning("MCP tool {ToolName} returned an unsupported content block of type {BlockType}; skipping it", toolName, block.Type);
                    break;
            }
        }

        return blocks;
    }

    /// <summary>
    /// Converts an embedded resource into <see cref="TextBlock"/>s and <see cref="DocumentBlock"/>s,
    /// returning <c>null</c> when the resource is not supported.
    /// </summary>
    private static ContentBlock? ConvertResource(string toolName, ResourceContents resource, ILogger logger)
    {
        if (resource is TextResourceContents text)
        {
            return new TextBlock { Text = text.Text };
        }

        // Only PDF blobs are converted; other blob types fall through to the warning below.
        if (resource is BlobResourceContents { MimeType: "application/pdf" } blob)
        {
            // The decoded PDF size in bytes (4 base64 characters decode into 3 bytes); an estimate
            // accurate enough to reject oversized documents before they reach the API.
            long sizeBytes = blob.Blob.Length * 3L / 4L;
            if (sizeBytes > MaxPdfSizeBytes)
            {
                logger.LogWarning(
                    "MCP tool {ToolName}: dropping PDF resource exceeding the maximum supported size ({SizeBytes} > {MaxSizeBytes} bytes)",
                    toolName,
                    sizeBytes,
                    MaxPdfSizeBytes);
                return null;
            }

            return new DocumentBlock
            {
                // MCP `blob` fields carry base64-encoded data inside a JSON string.
                Source = new Base64PdfSource
                {
                    Data = System.Text.Encoding.UTF8.GetString(blob.Blob.Span),
                },
            };
        }

        logger.LogWarning("MCP tool {ToolName} returned an embedded resource with unsupported media type {MediaType}; skipping it", toolName, resource.MimeType);
        return null;
    }

    /// <summary>
    /// Maps supported image MIME types; null means the image is skipped. Matching is exact and
    /// case-sensitive.
    /// </summary>
    private static ImageMediaType? ToMediaType(string mimeType) => mimeType switch
    {
        "image/png" => ImageMediaType.Png,
        "image/jpeg" => ImageMediaType.Jpeg,
        "image/gif" => ImageMediaType.Gif,
        "image/webp" => ImageMediaType.Webp,
        _ => null,
    };
}
