using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A model resolved for one run — the provider along with its truncation windows and the
/// provider label.
/// </summary>
public sealed record ResolvedModel(
    IVlmProvider Provider,
    TruncationSpec Truncation,
    string ProviderLabel,
    ModelAccess Access)
{
    /// <summary>
    /// The <see cref="ProviderLabel"/> used when the run gets the engine-wide default provider.
    /// </summary>
    public const string ProviderDefault = "provider default";

    /// <summary>
    /// The model id this resolution answers for.
    /// </summary>
    public string ModelId { get; init; }

    /// <summary>
    /// The spec behind this resolution, if any.
    /// </summary>
    public ModelSpec? Own { get; init; }
}
