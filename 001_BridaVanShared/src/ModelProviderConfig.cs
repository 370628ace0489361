using System.Globalization;

namespace BridaVan.Shared;

/// <summary>
/// Persists the user's model-provider selection: non-secret preferences in
/// local storage, the API key in secure storage.
/// </summary>
public sealed class ModelProviderConfig
{
    private const string ProviderKey = "model_provider";
    private const string ModelIdKey = "model_provider_model_id";
    private const string EndpointKey = "model_provider_endpoint";
    private const string ApiKeyKey = "model_provider_api_key";
    private const string ValidatedKey = "model_provider_validated";
    private const string CoordinateSystemKey = "model_provider_coordinate_system";
    private const string MaxImageEdgeKey = "model_provider_max_image_edge";
    private const string NativeScreenshotKey = "model_provider_native_screenshot";
    private const string BridaVanModelIdKey = "bridavan_model_id";

    private readonly Storage.ILocalStorage _local;
    private readonly Storage.ISecureStorage _secure;

    public ModelProviderConfig(Storage.ILocalStorage local, Storage.ISecureStorage secure)
    {
        _local = local;
        _secure = secure;
    }

    /// <summary>Read the current settings, defaulting to the BridaVan provider.</summary>
    public async Task<ModelProviderSettings> ReadAsync()
    {
        var provider = ParseProvider(await _local.GetAsync(ProviderKey));
        var modelId = await _local.GetAsync(ModelIdKey) ?? "";
        var endpoint = await _local.GetAsync(EndpointKey) ?? "";
        var key = await _secure.GetAsync(ApiKeyKey);
        // Anything other than "true" in any case, including a missing value, reads as false.
        var validated = string.Equals(await _local.GetAsync(ValidatedKey), "true",
            StringComparison.OrdinalIgnoreCase);
        var coordinateSystem = ParseCoordinateSystem(await _local.GetAsync(CoordinateSystemKey));
        var maxImageEdge = ParseMaxImageEdge(await _local.GetAsync(MaxImageEdgeKey));
        var useNativeScreenshot = string.Equals(
            await _local.GetAsync(NativeScreenshotKey), "true", StringComparison.OrdinalIgnoreCase);
        // Only the key's presence leaves this class; the key itself does not.
        return new ModelProviderSettings(
            provider, modelId, endpoint, !string.IsNullOrEmpty(key), validated,
            coordinateSystem, maxImageEdge, useNativeScreenshot);
    }

    /// <summary>
    /// Save the settings. A blank <paramref name="apiKey"/> leaves the stored
    /// key untouched. Always resets validation.
    /// </summary>
    public async Task SaveAsync(
        ModelProvider provider,
        string modelId,
        string endpointUrl,
        string? apiKey,
        CoordinateSystemSetting coordinateSystem = CoordinateSystemSetting.Auto,
        int? maxImageEdge = null,
        bool useNativeScreenshot = false)
    {
        await _local.SetAsync(ProviderKey, provider.ToString());
        await _local.SetAsync(ModelIdKey, modelId ?? "");
        await _local.SetAsync(EndpointKey, endpointUrl ?? "");
        await _local.SetAsync(CoordinateSystemKey, coordinateSystem.ToString());
        await _local.SetAsync(NativeScreenshotKey, useNativeScreenshot ? "true" : "false");
        // Invariant culture keeps the text readable by ParseMaxImageEdge under any UI culture.
        // Null is stored as "", which reads back as null.
        await _local.SetAsync(MaxImageEdgeKey,
            maxImageEdge is { } px ? px.ToString(CultureInfo.InvariantCulture) : "");
        // A blank or whitespace key keeps the stored one, so a save cannot clear the key; only
        // ResetAsync removes it.
        if (!string.IsNullOrWhiteSpace(apiKey))
            await _secure.SetAsync(ApiKeyKey, apiKey);
        // Written after every other value, so any save clears validation and MarkValidatedAsync
        // must run again.
        await _local.SetAsync(ValidatedKey, "false");
    }

    /// <summary>Revert to the default BridaVan provider and clear the API key.</summary>
    public async Task ResetAsync()
    {
        // The model ID, endpoint and BridaVan model pick are left as they are.
        await _local.SetAsync(ProviderKey, ModelProvider.BridaVan.ToString());
        await _secure.RemoveAsync(ApiKeyKey);
        await _local.SetAsync(CoordinateSystemKey, CoordinateSystemSetting.Auto.ToString());
        await _local.SetAsync(MaxImageEdgeKey, "");
        await _local.SetAsync(NativeScreenshotKey, "false");
        await _local.SetAsync(ValidatedKey, "false");
    }

    /// <summary>The stored API key, or null when none is saved.</summary>
    public Task<string?> GetApiKeyAsync() => _secure.GetAsync(ApiKeyKey);

    /// <summary>
    /// The model the user has chosen for the BridaVan provider. Null until an
    /// explicit pick is stored.
    /// </summary>
    public async Task<string?> GetBridaVanModelIdAsync()
    {
        var raw = await _local.GetAsync(BridaVanModelIdKey);
        // SetBridaVanModelIdAsync stores null as "", so empty also means no explicit pick.
        return string.IsNullOrEmpty(raw) ? null : raw;
    }

    /// <summary>Set the explicit BridaVan-provider model selection.</summary>
    public Task SetBridaVanModelIdAsync(string? modelId) =>
        _local.SetAsync(BridaVanModelIdKey, modelId ?? "");

    /// <summary>Mark the current configuration as validated.</summary>
    public Task MarkValidatedAsync() => _local.SetAsync(ValidatedKey, "true");

    /// <summary>
    /// Missing or unrecognised text falls back to BridaVan, so a first run gets the default
    /// provider.
    /// </summary>
    private static ModelProvider ParseProvider(string? raw) =>
        Enum.TryParse<ModelProvider>(raw, ignoreCase: true, out var parsed)
            ? parsed
            : ModelProvider.BridaVan;

    private static CoordinateSystemSetting ParseCoordinateSystem(string? raw) =>
        Enum.TryParse<CoordinateSystemSetting>(raw, ignoreCase: true, out var parsed)
            ? parsed
            : CoordinateSystemSetting.Auto;

    /// <summary>
    /// Missing, empty, unparsable or non-positive text reads as null. For example "0" gives null
    /// and "1024" gives 1024.
    /// </summary>
    private static int? ParseMaxImageEdge(string? raw) =>
        int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var px) && px > 0
            ? px
            : null;
}
