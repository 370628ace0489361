using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Documents;
using BridaVan.Imaging;
using BridaVan.Messages;

namespace BridaVan.Tools
{
    /// <summary>
    /// Immutable result; build instances through the factories below or with init syntax. Content
    /// order is the order the blocks are sent in.
    /// </summary>
    public sealed record ToolResult
    {
        /// <summary>
        /// A result with no content, used for tools whose invocation is purely for a side effect.
        /// </summary>
        public static ToolResult Empty { get; } = new();

        public IReadOnlyList<ContentBlock> Content { get; init; } = [];

        /// <summary>
        /// Indicates the tool failed. Models see error results distinctly from normal ones
        /// and tend to recover better from them.
        /// </summary>
        public bool IsError { get; init; }

        public static ToolResult FromText(string text) => new()
        {
            Content = [new TextBlock { Text = text }],
        };

        /// <summary>
        /// The media type is always set to Png, so ToBase64 is expected to yield PNG-encoded data.
        /// </summary>
        public static ToolResult FromImage(ImageData image) => new()
        {
            Content = [new ImageBlock
            {
                Source = new Base64ImageSource
                {
                    Data = image.ToBase64(),
                    MediaType = ImageMediaType.Png,
                },
            }],
        };

        /// <summary>
        /// The text block comes before the image. The image is built through FromImage so both
        /// paths encode it the same way.
        /// </summary>
        public static ToolResult FromTextAndImage(string text, ImageData image) => new()
        {
            Content =
            [
                new TextBlock { Text = text },
                .. FromImage(image).Content,
            ],
        };

        public static async Task<ToolResult> FromPdfAsync(PdfSource pdf, CancellationToken cancellationToken = default)
        {
            return new ToolResult
            {
                Content = [await CreateDocumentBlockAsync(pdf, cancellationToken).ConfigureAwait(false)],
            };
        }

        /// <summary>
        /// The PDF is encoded before the result exists, so a read failure or cancellation throws
        /// instead of leaving a text-only result.
        /// </summary>
        public static async Task<ToolResult> FromTextAndPdfAsync(string text, PdfSource pdf, CancellationToken cancellationToken = default)
        {
            return new ToolResult
            {
                Content = [new TextBlock { Text = text }, await CreateDocumentBlockAsync(pdf, cancellationToken).ConfigureAwait(false)],
            };
        }

        private static async Task<DocumentBlock> CreateDocumentBlockAsync(PdfSource pdf, CancellationToken cancellationToken)
        {
            return new DocumentBlock
            {
                Source = new Base64PdfSource { Data = await pdf.ToBase64Async(cancellationToken).ConfigureAwait(false) },
                Title = pdf.FileName,
            };
        }

        public static ToolResult Error(string message) => new()
        {
            Content = [new TextBlock { Text = message }],
            IsError = true,
        };

        /// <summary>
        /// Lets a tool return a plain string. The result is never an error.
        /// </summary>
        public static implicit operator ToolResult(string text) => FromText(text);
    }
}
