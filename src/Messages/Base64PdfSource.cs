namespace BridaVan.Messages;

/// <summary>A PDF inline as base64.</summary>
public sealed record Base64PdfSource : DocumentSource
{
    public required string Data { get; init; }

    public string MediaType { get; init; } = "application/pdf";
}
