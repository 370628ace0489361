namespace BridaVan.Models.BridaVan;

/// <summary>
/// Backend that proxied requests are forwarded to; only these two values exist.
/// </summary>
internal enum BridaVanProxyBackend
{
    Anthropic,
    Google
}
