using System;
using System.Threading.Tasks;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Host;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Operations.Run.Services.RunService;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.Shared.Pricing;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Operations.Run;

/// <summary>
/// Registers the run UI library's services, from the run queues and reporting through triggers,
/// onboarding, test generation and the background improvement loop.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>Feature key the <c>Dreaming</c> agent resolves its model under.</summary>
    private const string DreamingFeature = "Dreaming";

    /// <summary>
    /// Most registrations are scoped, so each scope gets its own queues, stores and services; only
    /// the PDF renderer, save picker, welcome video, watched project store and ffmpeg setup are
    /// shared singletons.
    /// </summary>
    public static IServiceCollection AddRunServices(this IServiceCollection services)
    {
        // The factory registrations of IModelHost, IRunSecretsSource and IExecutionReportQueue
        // hand back the scoped AppRunSources or ExecutionReportService, so each interface and its
        // concrete type resolve to the same instance within a scope.
        services
            .AddScoped<ISurfaceService>(sp => new SurfaceService(sp.GetRequiredService<Devices.Services.DriverService>(), sp.GetRequiredService<ExtendingService>()))
            .AddScoped<AppRunSources>()
            .AddScoped<IModelHost>(sp => sp.GetRequiredService<AppRunSources>())
            .AddScoped<ModelProviderService>()
            .AddScoped<IRunSecretsSource>(sp => sp.GetRequiredService<AppRunSources>())
            .AddScoped<IExecutionReportQueue>(sp => sp.GetRequiredService<ExecutionReportService>())
            .AddExtending()
            .AddScoped<RunnerService>()
            .AddScoped<IRunDispatch, RunDispatch>()
            // Pricing
            .AddScoped<PricingConfig>()
            .AddScoped<ModelPricingResolver>()
            // Reporting
            .AddScoped<RunReportStore>()
            .AddScoped<ExecutionReportService>()
            .AddSingleton<IPdfRenderer, ChromiumPdfRenderer>();
        // Save-to-file seam: a host that registers its own picker keeps it; otherwise this null fallback stands in.
        services.TryAddSingleton<ISaveFilePicker, NullSaveFilePicker>();
        // Optional dependencies here come from GetService and may be null: the activity bridge and
        // config service passed to the local queue, and the device setup passed to the onboarding
        // recorder.
        services
            .AddScoped<ReportExportService>()
            // Runs queue
            .AddScoped<RunSearchState>()
            .AddSingleton<RunEvents>()
            .AddScoped<RunQueue>(sp => AppRunQueue.Create(
                sp.GetRequiredService<IRunDispatch>(),
                sp.GetRequiredService<RunEvents>(),
                sp.GetRequiredService<ProjectManager>(),
                sp.GetService<RunActivityBridge>(),
                sp.GetService<IConfigService>()))
            .AddScoped(sp =>
            {
                // Building the remote queue also subscribes the host service to it and routes
                // remote outcomes to RunEvents, so this wiring only happens once something
                // resolves RemoteRunQueue within a scope.
                var service = sp.GetRequiredService<RunHostService>();
                // The host comes from a lambda that is read on each call, so the queue sees
                // whatever host the service holds at that time, not the one present at
                // construction.
                var queue = new RemoteRunQueue(() => service.Host, sp.GetRequiredService<IProjectScope>());
                service.Listen(queue);
                AppRunQueue.PublishRemoteOutcomes(queue, sp.GetRequiredService<RunEvents>());

                return queue;
            })
            .AddScoped<IRunQueue>(sp => new SwitchingRunQueue(
                sp.GetRequiredService<RunQueue>(),
                sp.GetRequiredService<RemoteRunQueue>(),
                // Whether the host claims manual runs decides which queue a manual run enqueues onto.
                () => sp.GetRequiredService<RunHostService>().TakesManualRuns))
            // Getting started journey
            .AddScoped<GettingStartedService>()
            .AddScoped<IOnboardingMilestones>(sp => sp.GetRequiredService<GettingStartedService>())
            // The desktop analytics port is optional — a host without a registration
            // falls back to the no-op client.
            .AddScoped(sp => new OnboardingRecorder(
                sp.GetRequiredService<GettingStartedService>(),
                sp.GetRequiredService<OnboardingJourney>(),
                sp.GetService<IDesktopAnalytics>() ?? NoAnalytics.Instance,
                sp.GetService<IDeviceSetup>()))
            .AddSingleton(_ => WelcomeVideo.Default())
            // Run starters
            .AddScoped<PlanRunStarter>()
            .AddScoped<ITriggerRunStarter, AppTriggerRunStarter>()
            // Triggers runtime
            .AddScoped<TriggerFirer>()
            .AddScoped<ITriggerPoller, ClockTriggerPoller>()
            .AddScoped<ITriggerPoller, EmailTriggerPoller>()
            .AddScoped<ITriggerPoller, FileWatchTriggerPoller>()
            .AddScoped<TriggerRuntime>();
        // TryAdd keeps a store the host registered first; when no ILocalStorage is registered, the
        // store falls back to file-based local storage.
        services.TryAddSingleton(sp => new WatchedProjectStore(sp.GetService<ILocalStorage>()
            ?? new AppData.Storage.FileLocalStorage()));
        // The installation port is optional, so the host service may receive null for it.
        services
            .AddScoped(sp => new RunHostService(
                sp.GetRequiredService<IProjectScope>(),
                sp.GetRequiredService<ProjectTriggers>(),
                sp.GetRequiredService<WatchedProjectStore>(),
                sp.GetService<BridaVan.Shared.Cli.IRunHostInstallation>()))
            .AddScoped<ITestCaseConverter, LlmTestCaseConverter>()
            // Forge
            .AddScoped<IForgeEntitlements, AppForgeEntitlements>()
            .AddScoped<IForgeModelClient, ForgeModelClient>()
            .AddScoped<ICustomToolCompiler, CustomToolCompiler>()
            .AddScoped<IUiPromptGenerator, UiPromptGenerator>()
            .AddScoped<ICustomToolGenerator, CustomToolGenerator>()
            .AddScoped<ICommitMessageGenerator, CommitMessageGenerator>()
            .AddScoped<IVideoDecomposer, VideoDecomposer>()
            .AddScoped<IVoiceoverTranscriber, VoiceoverTranscriber>()
            .AddScoped<IForgeVideoPreparer, ForgeVideoPreparer>()
            .AddScoped<ITestForgeGenerator, TestForgeGenerator>()
            .AddSingleton<IFfmpegSetupService>(_ => new FfmpegSetupService())
            .AddScoped<ICurrentProject>(sp => sp.GetRequiredService<ProjectManager>())
            .AddScoped<IRunsFinished, AppRunsFinished>()
            // Dreaming
            .AddScoped<DreamingSettings>()
            .AddScoped<BridaVan.Shared.DreamingActivitySignal>()
            .AddScoped<DreamingStore>()
            .AddScoped<UsageMeter>()
            .AddScoped(sp => new DreamProviderFactory(
                _ => ResolveDreamProviderAsync(sp)))
            .AddScoped<DreamingService>();

        return services;
    }

    /// <summary>Build the VLM that Dreaming drives its chat turns on, tracking its usage under the "dreaming" sink.</summary>
    internal static async Task<IVlmProvider> ResolveDreamProviderAsync(IServiceProvider services)
    {
        // When no config service is registered, or it returns null, a default DreamingConfig
        // supplies the model.
        var config = services.GetService<IConfigService>()?.Get<DreamingConfig>() ?? new DreamingConfig();
        // Only the Provider from the feature lookup is kept, wrapped so that its usage is recorded
        // under the "dreaming" key.
        return new UsageTrackingVlmProvider(
            (await services.GetRequiredService<ModelProviderService>().ForFeatureAsync(config.Model, DreamingFeature)).Provider,
            "dreaming");
    }

    /// <summary>
    /// Returns the collection unchanged and registers nothing, so callers can chain it.
    /// </summary>
    public static IServiceCollection AddLiveRunServices(this IServiceCollection services) => services;
}
