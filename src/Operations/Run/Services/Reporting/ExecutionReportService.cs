using System.Text.Json;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Engine.Results;
using BridaVan.Shared.Pricing;

namespace BridaVan.Operations.Run.Services.Reporting;

/// <summary>
/// The app's execution reports: the model-written report of each test a run ran, queued as runs end or when the
/// person asks for one, written by the project's reporting model, and their state for the run views.
/// </summary>
public sealed class ExecutionReportService : IExecutionReportQueue, IDisposable
{
    private const string Feature = "Execution reports";

    private readonly ModelProviderService _models;
    private readonly IConfigService? _config;
    private readonly ExecutionReportQueue _queue;

    public ExecutionReportService(ModelProviderService models, ModelPricingResolver pricing, IConfigService? config = null)
    {
        _models = models;
        _config = config;
        _queue = new ExecutionReportQueue(
            new ExecutionReportWriter(async (modelId, usage, _) => await pricing.ResolveAsync(modelId).ConfigureAwait(false) is { } rate
                ? rate.Cost(usage.InputTokens, usage.OutputTokens, usage.CacheCreationInputTokens, usage.CacheReadInputTokens)
                : null),
            ModelAsync);
        _queue.Changed += (workspace, test) => Changed?.Invoke(workspace, test);
    }

    /// <summary>A test's report changed state, with the run folder and the test's name.</summary>
    public event Action<string, string>? Changed;

    /// <summary>Queues the report of a test of a run that just ended.</summary>
    public void Enqueue(string projectRoot, string runFolder, string testName, IReadOnlyList<ChatMessage> rows, string modelId)
    {
        if (ExecutionReportJob.TryCreate(projectRoot, runFolder, testName, rows, modelId) is { } job)
            _ = _queue.EnqueueAsync(job);
    }

    /// <summary>The reporting settings of the project: when reports are written, and by which model.</summary>
    public async Task<ReportingConfig> ReportingOfAsync(string projectRoot)
    {
        if (_config is null) return new ReportingConfig();
        await _config.LoadAsync().ConfigureAwait(false);
        return _config.Get<ReportingConfig>();
    }

    /// <summary>
    /// Where a test's report stands: queued or being written, else what its record says — <c>null</c> when the test
    /// cannot have one.
    /// </summary>
    public ExecutionReportState? StateOf(string runDir, string testName) =>
        _queue.ProgressOf(runDir, testName)
        ?? ExecutionReportSidecar.TryRead(runDir, testName)?.State
        ?? (ExecutionReportJob.CanCreate(runDir, testName) ? ExecutionReportState.None : null);

    /// <summary>Whether the test of the run has what a report is written from.</summary>
    public static bool CanGenerate(string runDir, string testName) => ExecutionReportJob.CanCreate(runDir, testName);

    /// <summary>Queues a test's report from the run's saved conversation; false when the test has nothing to report on.</summary>
    public async Task<bool> QueueAsync(string projectRoot, string runFolder, string testName)
    {
        if (await JobAsync(projectRoot, runFolder, testName).ConfigureAwait(false) is not { } job) return false;
        _ = _queue.EnqueueAsync(job);
        return true;
    }

    /// <summary>Queues the report of every test of the run that has none; answers how many were queued.</summary>
    public async Task<int> GenerateMissingAsync(string projectRoot, string runFolder)
    {
        var queued = 0;
        foreach (var test in MissingReports(runFolder))
            if (await QueueAsync(projectRoot, runFolder, test).ConfigureAwait(false)) queued++;
        return queued;
    }

    /// <summary>The tests of a run that could have a report and have none written or under way.</summary>
    public IEnumerable<string> MissingReports(string runFolder) =>
        !Directory.Exists(runFolder)
            ? []
            : Directory.EnumerateDirectories(runFolder)
                .Select(Path.GetFileName)
                .OfType<string>()
                .Where(test => ExecutionReportJob.CanCreate(runFolder, test)
                               && _queue.ProgressOf(runFolder, test) is null
                               && ExecutionReportSidecar.TryRead(runFolder, test) is not { State: ExecutionReportState.Ready })
                .Order(StringComparer.Ordinal)
                .ToList();

    /// <summary>Writes a test's report and waits for it.</summary>
    public async Task GenerateAsync(string projectRoot, string runFolder, string testName)
    {
        if (await JobAsync(projectRoot, runFolder, testName).ConfigureAwait(false) is { } job)
            await _queue.EnqueueAsync(job).ConfigureAwait(false);
    }

    public void Dispose() => _queue.Dispose();

    private static async Task<ExecutionReportJob?> JobAsync(string projectRoot, string runFolder, string testName)
    {
        if (!ExecutionReportJob.CanCreate(runFolder, testName)) return null;
        var rows = JsonSerializer.Deserialize<List<ChatMessage>>(
            await File.ReadAllTextAsync(Path.Combine(runFolder, "conversation.json")).ConfigureAwait(false)) ?? [];
        return ExecutionReportJob.TryCreate(projectRoot, runFolder, testName, rows);
    }

    private async Task<IVlmProvider> ModelAsync(ExecutionReportJob job, CancellationToken cancellationToken)
    {
        var reporting = await ReportingOfAsync(job.ProjectRoot).ConfigureAwait(false);
        var resolved = await _models.ForFeatureAsync(reporting.Model, Feature, new ModelScope { ProjectRoot = job.ProjectRoot },
            cancellationToken).ConfigureAwait(false);
        return resolved.Provider;
    }
}
