using BridaVan.AppData.Models;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>What the model provider service needs from the host it runs in.</summary>
public interface IModelHost
{
    /// <summary>Reads the model setup of a project.</summary>
    Task<BridaVan.Shared.ModelSetup> SetupAsync(string projectRoot, CancellationToken cancellationToken = default);

    /// <summary>What the signed-in account may run.</summary>
    ModelEntitlement Entitlement { get; }

    /// <summary>Builds a hosted inference model.</summary>
    IVlmProvider Hosted(string modelId, BridaVan.Shared.ImageConfig image);

    /// <summary>The access terms of a provider, by its display label.</summary>
    ModelAccess AccessOf(string providerLabel);

    /// <summary>A model the host supplies for every run; <c>null</c> when the setup decides.</summary>
    ResolvedModel? Supplied => null;

    /// <summary>Prepares a model spec before its provider is built.</summary>
    ModelSpec Prepare(ModelSpec model) => model;
}
