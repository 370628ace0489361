using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Models;

/// <summary>
///     Optional model discovery for a VLM source. Not every endpoint implements
///     <c>GET /v1/models</c>; consumers should check <see cref="CanListModels"/> before calling.
/// </summary>
public interface IVlmModelCatalog
{
    /// <summary>Explicit capability flag; avoids probing an endpoint to discover it is unsupported.</summary>
    bool CanListModels => true;

    /// <summary>Available model IDs for this source’s credentials and endpoint.</summary>
    Task<IReadOnlyList<string>> ListModelsAsync(
        CancellationToken cancellationToken = default);
}
