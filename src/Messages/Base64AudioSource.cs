namespace BridaVan.Messages;

/// <summary>An audio clip inline as base64.</summary>
public sealed record Base64AudioSource : AudioSource
{
    public required string Data { get; init; }

    public required AudioMediaType MediaType { get; init; }
}
