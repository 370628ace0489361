using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Which model a run uses — one run's settings: the project root, the scoped selection, the model
/// fixed for the run if any, and a sink for resolution notices.
/// </summary>
public sealed record ModelScope
{
    /// <summary>The project's root directory.</summary>
    public string ProjectRoot { get; init; }

    /// <summary>
    /// The configured selection — the scoped pointer the run resolves through.
    /// </summary>
    public ModelSelection RunSelection { get; init; }

    /// <summary>
    /// The model fixed for the run, if any.
    /// </summary>
    public ResolvedModel? RunModel { get; init; }

    /// <summary>Receives notices about model resolution.</summary>
    public Action<string>? Notice { get; init; }
}
