using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Resolves the model provider that answers guidance given while a run is in flight.
/// </summary>
/// <param name="hooks">The hooks of the run.</param>
public delegate Task<IVlmProvider> InFlightGuidanceModelSource(IRunHooks hooks);
