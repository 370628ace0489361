using BridaVan.AppData.Models;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Shared;

namespace BridaVan.Run.Headless;

/// <summary>
/// The setup of one headless run, resolved once and shared by its cases.
/// </summary>
internal sealed record HeadlessRunSetup(
    ISurfaceService Surfaces,
    IVlmProvider Provider,
    IAsyncDisposable DeviceLayer,
    TruncationSpec? Truncation = null)
{
    /// <summary>
    /// The label of the provider the run's model comes from.
    /// </summary>
    public string? ProviderLabel { get; init; }

    /// <summary>
    /// Resolves the model a report job is written with.
    /// </summary>
    public Func<ExecutionReportJob, Task<IVlmProvider>>? ReportModel { get; init; }
}
