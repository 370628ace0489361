namespace BridaVan.Shared;

/// <summary>
/// The user's model-provider configuration, as shown in the UI. The API key is
/// reduced to a presence flag — the secret itself never crosses the UI boundary.
/// </summary>
public sealed record ModelProviderSettings(
    ModelProvider Provider,
    string ModelId,
    string EndpointUrl,
    bool HasApiKey,
    bool Validated,
    CoordinateSystemSetting CoordinateSystem = CoordinateSystemSetting.Auto,
    int? MaxImageEdge = null,
    bool UseNativeScreenshot = false);
