namespace BridaVan.Messages;

/// <summary>An image inline as base64.</summary>
public sealed record Base64ImageSource : ImageSource
{
    public required string Data { get; init; }

    public ImageMediaType MediaType { get; init; }
}
