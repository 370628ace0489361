namespace BridaVan.Models;

public interface IVlmModelCatalog
{
    /// <summary>
    /// True by default; implementations that cannot list models override it.
    /// </summary>
    bool CanListModels => true;

    Task<IReadOnlyList<string>> ListModelsAsync(CancellationToken cancellationToken = default);
}
