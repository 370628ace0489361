using System.Collections.Concurrent;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Per-project Dreaming service cache: loads the project and its configuration and
/// builds its Dreaming engine. The provider is created per call (model / API key
/// changes take effect without restart).
/// </summary>
public sealed class ProjectDreaming
{
    private ModelProviderService _models;
    private ModelPricingResolver _pricing;
    private readonly ConcurrentDictionary<string, Lazy<Task<DreamingService>>> _services;
    private const string Feature = "Dreaming";
    private IProjectConfigurations _configurations;

    public ProjectDreaming(
        ModelProviderService models,
        ModelPricingResolver pricing,
        IProjectConfigurations configurations)
    {
        _models = models;
        _pricing = pricing;
        _configurations = configurations;
        _services = new ConcurrentDictionary<string, Lazy<Task<DreamingService>>>(StringComparer.Ordinal);
    }

    /// <summary>
    /// One service per project path; the Lazy ensures concurrent callers for the same path share a
    /// single CreateAsync run. A faulted task is dropped from the cache, so a later call for that
    /// path loads again.
    /// </summary>
    public Task<DreamingService> ForAsync(ProjectRoot root)
    {
        var lazy = _services.GetOrAdd(root.Path, _ => new Lazy<Task<DreamingService>>(() => CreateAsync(root)));
        var task = lazy.Value;
        task.ContinueWith(
            _ => _services.TryRemove(new KeyValuePair<string, Lazy<Task<DreamingService>>>(root.Path, lazy)),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    private async Task<DreamingService> CreateAsync(ProjectRoot root)
    {
        var project = await Project.LoadAsync(root.Path).ConfigureAwait(false);
        var current = new FixedProject(project);
        var config = _configurations.For(root);
        var settings = new DreamingSettings(config, new FixedProjectScope(root.Path));
        await settings.LoadAsync().ConfigureAwait(false);
        return new DreamingService(
            current,
            new DreamingStore(current),
            new DreamProviderFactory(_ => ProviderAsync(root, config)),
            new NoRunsFinished(),
            settings,
            new UsageMeter(_pricing),
            new DreamingActivitySignal());
    }

    private async Task<IVlmProvider> ProviderAsync(ProjectRoot root, IConfigService config)
    {
        // Reloads configuration before each provider build so the latest Dreaming model setting is
        // read.
        await config.LoadAsync().ConfigureAwait(false);
        var model = config.Get<DreamingConfig>();
        var primary = await _models.ForFeatureAsync(model.Model, Feature, new ModelScope { ProjectRoot = root.Path }).ConfigureAwait(false);
        return new UsageTrackingVlmProvider(primary.Provider, "dreaming");
    }

    /// <summary>
    /// Wraps a project loaded once; Changed ignores subscriptions, so the service never sees a
    /// project switch.
    /// </summary>
    private sealed class FixedProject(Project project) : ICurrentProject
    {
        public Project Current { get; } = project;
        public event Action? Changed { add { } remove { } }
    }

    /// <summary>
    /// Never raises RunFinished, so this service is not driven by run completions.
    /// </summary>
    private sealed class NoRunsFinished() : IRunsFinished
    {
        public event Action? RunFinished { add { } remove { } }
    }
}
