using System;
using System.Collections.Generic;
using System.Text;
using BridaVan.Messages;
using BridaVan.Shared;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;

namespace BridaVan.Tools.Mcp
{
    /// <summary>
    /// Converts MCP tool call content blocks into the BridaVan domain content model.
    /// </summary>
    internal static class McpContentConverter
    {
        /// <summary>
        /// Limit on the decoded PDF size: 32 * 1024 * 1024 = 33,554,432 bytes.
        /// </summary>
        private const long MaxPdfSizeBytes = 32 * ByteUnits.BytesPerMegabyte;

        /// <summary>
        /// Null content yields an empty list. Output keeps the input order. Unsupported blocks are
        /// logged and skipped so they never fail the whole call.
        /// </summary>
        internal static IReadOnlyList<BridaVan.Messages.ContentBlock> ToContentBlocks(string toolName, IEnumerable<ModelContextProtocol.Protocol.ContentBlock>? content, ILogger logger)
        {
            var blocks = new List<BridaVan.Messages.ContentBlock>();
            foreach (var block in content ?? [])
            {
                switch (block)
                {
                    case TextContentBlock text:
                        blocks.Add(new BridaVan.Messages.TextBlock { Text = text.Text });
                        break;
                    // Only known image types match here. Any other image falls through to the
                    // unguarded case below, so that case must stay after this one.
                    case ImageContentBlock image when ToMediaType(image.MimeType) is { } mediaType:
                        blocks.Add(new BridaVan.Messages.ImageBlock
                        {
                            Source = new Base64ImageSource
                            {
                                Data = Encoding.UTF8.GetString(image.Data.Span),
                                MediaType = mediaType,
                            },
                        });
                        break;
                    case ImageContentBlock image:
                        logger.LogWarning(
                            "MCP tool {ToolName} returned an image with unsupported media type {MediaType}; skipping it",
                            toolName, image.MimeType);
                        break;
                    case EmbeddedResourceBlock embedded:
                        if (ConvertResource(toolName, embedded.Resource, logger) is { } convertedBlock)
                        {
                            blocks.Add(convertedBlock);
                        }
                        break;
                    default:
                        logger.LogWarning(
                            "MCP tool {ToolName} returned an unsupported content block of type {BlockType}; skipping it",
                            toolName, block.Type);
                        break;
                }
            }

            return blocks;
        }

        private static BridaVan.Messages.ContentBlock? ConvertResource(string toolName, ResourceContents resource, ILogger logger)
        {
            switch (resource)
            {
                case TextResourceContents text:
                    return new BridaVan.Messages.TextBlock { Text = text.Text };
                // Only PDF blobs are kept. Any other blob reaches the default branch.
                case BlobResourceContents { MimeType: "application/pdf" } blob:
                    // Base64 packs 3 bytes into 4 characters, and long arithmetic avoids int
                    // overflow. A 44,739,244-character blob gives 33,554,433, just over the limit.
                    // Padding can overestimate the size by up to 2 bytes.
                    var decodedSize = blob.Blob.Length * 3L / 4L;
                    if (decodedSize > MaxPdfSizeBytes)
                    {
                        logger.LogWarning(
                            "MCP tool {ToolName}: dropping PDF resource exceeding the maximum supported size ({SizeBytes} > {MaxSizeBytes} bytes)",
                            toolName, decodedSize, MaxPdfSizeBytes);
                        // Null tells the caller to skip this resource.
                        return null;
                    }

                    return new BridaVan.Messages.DocumentBlock
                    {
                        Source = new Base64PdfSource { Data = Encoding.UTF8.GetString(blob.Blob.Span) },
                    };
                default:
                    logger.LogWarning(
                        "MCP tool {ToolName} returned an embedded resource with unsupported media type {MediaType}; skipping it",
                        toolName, resource.MimeType);
                    return null;
            }
        }

        /// <summary>
        /// Unknown types map to null so the guarded case above fails to match.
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
}
