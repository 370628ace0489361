using BridaVan.Models;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Supplies the model provider for dreaming; asynchronous and cancellable, so it may do setup work
/// first.
/// </summary>
public delegate Task<IVlmProvider> DreamProviderFactory(CancellationToken cancellationToken);
