namespace BridaVan.Shared.Pricing;

/// <summary>
/// Resolves the published rate for a model in the projection's precedence order: the
/// locally recorded <c>model-pricing</c> rows outrank the embedded table, which is the
/// fallback. Neither answering ⇒ <c>null</c> (unknown model / no usable rate).
/// </summary>
public sealed class ModelPricingResolver
{
    private readonly PricingConfig _config;

    public ModelPricingResolver(PricingConfig config) => _config = config;

    /// <summary>
    /// Precedence applies per ROW: an overlay entry winning takes all four of its rates, but
    /// a model the overlay does not cover falls back WHOLE to the embedded row — its rates are
    /// never mixed from the two sources.
    /// </summary>
    public async Task<ModelRate?> ResolveAsync(string modelId)
    {
        // A null or empty id returns null without reading stored rates.
        if (string.IsNullOrEmpty(modelId)) return null;
        // The overlay is read on every call rather than held here, so a rate written by SetAsync
        // is used by the next resolve.
        return (await _config.ReadAsync()).TryGetValue(modelId, out var overlay)
            ? overlay
            : ModelPricing.Bundled(modelId);
    }
}
