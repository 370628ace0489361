using BridaVan.Internal;

namespace BridaVan.Models;

/// <summary>
/// Environment-variable fallbacks shared by the VLM providers: the provider-wide model id and
/// the image-downscaling cap.
/// </summary>
internal static class VlmProviderEnv
{
    /// <summary>
    /// Resolves the model id: explicit value → <c>VLM_PROVIDER_MODEL_ID</c> →
    /// <paramref name="defaultModelId"/>. Each provider names its own default.
    /// </summary>
    internal static string ResolveModelId(string? explicitValue, string defaultModelId)
    {
        return EnvReader.Resolve(explicitValue, "VLM_PROVIDER_MODEL_ID", defaultModelId);
    }

    /// <summary>
    /// Resolves the image-downscaling cap: explicit value → <c>BRIDAVAN_VLM_MAX_IMAGE_EDGE</c> (when a
    /// positive integer) → the shared default of 1024 px.
    /// </summary>
    internal static int ResolveMaxImageEdge(int? explicitValue)
    {
        // An explicit value is returned as given, even zero or negative; only the environment
        // value is range-checked.
        if (explicitValue is { } value)
        {
            return value;
        }

        string? env = EnvReader.Get("BRIDAVAN_VLM_MAX_IMAGE_EDGE");
        // A missing, non-numeric, zero or negative value such as "abc" or "0" falls back to 1024.
        return int.TryParse(env, out int edge) && edge > 0 ? edge : 1024;
    }
}
