using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Documents;
using BridaVan.Imaging;
using BridaVan.Messages;

namespace BridaVan.Tools;

/// <summary>
/// A tool's outcome, spoken back to the model.
/// </summary>
public sealed record ToolResult
{
    /// <summary>
    /// What the tool produced, in order.
    /// </summary>
    public IReadOnlyList<ContentBlock> Content { get; init; } = Array.Empty<ContentBlock>();

    /// <summary>
    /// Whether the tool failed. The model is expected to react — retry, re-plan, or report — rather
    /// than treat the content as success.
    /// </summary>
    public bool IsError { get; init; }

    /// <summary>
    /// A result with no content.
    /// </summary>
    public static ToolResult Empty { get; } = new();

    /// <summary>
    /// Wraps plain text as the tool's result. The common case for a tool with nothing else to say.
    /// </summary>
    public static ToolResult FromText(string text) => new()
    {
        Content = [new TextBlock { Text = text }],
    };

    /// <summary>
    /// Wraps an image as the tool's result, attached as a PNG.
    /// </summary>
    public static ToolResult FromImage(ImageData image) => new()
    {
        Content =
        [
            new ImageBlock
            {
                // The media type is always PNG, whatever the image, so the model reads the Base64
                // returned by ToBase64 as PNG bytes.
                Source = new Base64ImageSource
                {
                    Data = image.ToBase64(),
                    MediaType = ImageMediaType.Png,
                },
            },
        ],
    };

    /// <summary>
    /// Wraps text and an image together as the tool's result — the text first, as context for what the
    /// image shows.
    /// </summary>
    public static ToolResult FromTextAndImage(string text, ImageData image) =>
        new()
        {
            Content =
            [
                new TextBlock
                {
                    // Spreading FromImage's content keeps the image wrapping defined in one place,
                    // so a change there also reaches this result. The text block stays first so it
                    // reads as context for the image.
                    Text = text,
                },
                ..FromImage(image).Content,
            ],
        };

    /// <summary>
    /// Wraps a PDF as the tool's result — the whole document, attached as a <see cref="DocumentBlock"/>.
    /// </summary>
    public static async Task<ToolResult> FromPdfAsync(PdfSource pdf,
        System.Threading.CancellationToken cancellationToken = default) =>
        new()
        {
            Content = [await CreateDocumentBlockAsync(pdf, cancellationToken).ConfigureAwait(false)],
        };

    /// <summary>
    /// Wraps text and a PDF together as the tool's result — the text first, as context for what the
    /// document shows.
    /// </summary>
    public static async Task<ToolResult> FromTextAndPdfAsync(string text, PdfSource pdf,
        System.Threading.CancellationToken cancellationToken = default) =>
        new()
        {
            Content = new ContentBlock[]
            {
                new TextBlock
                {
                    // The document block is awaited inside the initializer, so no result exists
                    // until the PDF has been read. A read failure or cancellation throws rather
                    // than returning a text-only result.
                    Text = text,
                },
                await CreateDocumentBlockAsync(pdf, cancellationToken).ConfigureAwait(false),
            },
        };

    /// <summary>
    /// Reads the document into a block.
    /// </summary>
    private static async Task<DocumentBlock> CreateDocumentBlockAsync(PdfSource pdf,
        System.Threading.CancellationToken cancellationToken) =>
        new()
        {
            Source = new Base64PdfSource
            {
                Data = await pdf.ToBase64Async(cancellationToken).ConfigureAwait(false),
            },
            Title = pdf.FileName,
        };

    /// <summary>
    /// A tool that failed, as contrast to one that ran and found something bad.
    /// </summary>
    public static ToolResult Error(string message) => new()
    {
        Content = [new TextBlock { Text = message }],
        IsError = true,
    };

    /// <summary>
    /// Plain text as the tool's result, so a tool returning nothing else needs no wrapping — the
    /// implicit conversion covers the common case. An <see cref="ImageData"/> has no such shortcut.
    /// </summary>
    public static implicit operator ToolResult(string text) => FromText(text);
}
