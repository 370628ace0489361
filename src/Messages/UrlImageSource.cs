namespace BridaVan.Messages;

/// <summary>An image the provider fetches from a URL.</summary>
public sealed record UrlImageSource : ImageSource
{
    public required string Url { get; init; }
}
