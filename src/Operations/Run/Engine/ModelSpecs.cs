using BridaVan.AppData.Models;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Builds a provider from a stored model spec: resolves its vendor key through the given
/// variables, then goes through <see cref="VlmProviderFactory"/>.
/// </summary>
public static class ModelSpecs
{
    /// <summary>
    /// Builds the provider a spec describes.
    /// </summary>
    /// <remarks>
    /// Vertex carries no vendor key, so <paramref name="variable"/> is never asked for one; the
    /// spec's project, location and (optional) credentials ride along instead.
    /// </remarks>
    public static IVlmProvider Create(ModelSpec spec, Func<string, string?> variable)
    {
        // Vertex is matched by its exact, case-sensitive provider id; any other id, including a
        // differently cased "Vertex", takes the vendor-key path.
        if (spec.ProviderId == "vertex")
        {
            // A spec without a Vertex section passes null project and location; the factory is
            // left to accept or refuse those.
            return VlmProviderFactory.CreateVertex(
                spec.ModelId,
                spec.Vertex?.ProjectId,
                spec.Vertex?.Location,
                spec.Vertex?.CredentialsJson,
                spec.CoordinateSystem,
                spec.MaxImageEdge,
                spec.NativeScreenshot);
        }

        // The vendor key is resolved only for non-Vertex specs, and the resolved copy supplies
        // every argument below, not the original spec.
        var resolved = spec.WithVendorKey(variable);
        return VlmProviderFactory.Create(
            resolved.ProviderId,
            resolved.ModelId,
            resolved.ApiKey,
            resolved.EndpointUrl,
            resolved.CoordinateSystem,
            resolved.MaxImageEdge,
            resolved.NativeScreenshot);
    }
}
