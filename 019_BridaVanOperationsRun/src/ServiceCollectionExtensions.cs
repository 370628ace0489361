using BridaVan.AppData.Models;
using BridaVan.Configuration;
using BridaVan.Models;
using BridaVan.Operations.Run.Components.Onboarding;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.Operations.Run.Services.Forge;
using BridaVan.Operations.Run.Services.Onboarding;
using BridaVan.Operations.Run.Services.Reporting;
using BridaVan.Operations.Run.Services.Runs;
using BridaVan.Shared;
using BridaVan.Shared.Onboarding;
using BridaVan.Shared.Pricing;
using BridaVan.TestCenter;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Operations.Run;

public static class ServiceCollectionExtensions
{
    private const string DreamingFeature = "Dreaming";

    public static IServiceCollection AddRunServices(
        this IServiceCollection services)
    {
        services.AddScoped<IRunner, CSharpRunner>();
        services.AddScoped<VlmProviderResolver>();
        services.AddScoped<PricingConfig>();
        services.AddScoped<ModelPricingResolver>();
        services.AddScoped<RunReportStore>();
        services.AddScoped<ExecutionReportService>();
        services.AddSingleton<IPdfRenderer, ChromiumPdfRenderer>();
        // TryAdd keeps any ISaveFilePicker registered before this call, so NullSaveFilePicker is
        // only the fallback when the host has none.
        services.TryAddSingleton<ISaveFilePicker, NullSaveFilePicker>();
        services.AddScoped<ReportExportService>();
        services.AddScoped<RunSearchState>();
        services.AddScoped<RunService>();

        services.AddScoped<GettingStartedService>();
        // Forwarding to the concrete registration makes both types resolve to the same
        // GettingStartedService instance within a scope.
        services.AddScoped<IOnboardingMilestones>(sp =>
            sp.GetRequiredService<GettingStartedService>());
        // Built by hand so the optional services can be absent: analytics falls back to
        // NoAnalytics.Instance and device setup may be passed as null.
        services.AddScoped(sp => new OnboardingRecorder(
            sp.GetRequiredService<GettingStartedService>(),
            sp.GetRequiredService<OnboardingJourney>(),
            sp.GetService<IDesktopAnalytics>() ?? NoAnalytics.Instance,
            sp.GetService<IDeviceSetup>()
        ));
        services.AddSingleton(_ => WelcomeVideo.Default());

        services.AddScoped<PlanRunStarter>();
        services.AddScoped<TriggerRuntime>();
        services.AddScoped<ITestCaseConverter, LlmTestCaseConverter>();

        services.AddScoped<IForgeModelClient, ForgeModelClient>();
        services.AddScoped<ICustomToolCompiler, CustomToolCompiler>();
        services.AddScoped<IUiPromptGenerator, UiPromptGenerator>();
        services.AddScoped<ICustomToolGenerator, CustomToolGenerator>();
        services.AddScoped<ICommitMessageGenerator, CommitMessageGenerator>();
        services.AddScoped<IVideoDecomposer, VideoDecomposer>();
        services.AddScoped<IVoiceoverTranscriber, VoiceoverTranscriber>();
        services.AddScoped<IForgeVideoPreparer, ForgeVideoPreparer>();
        services.AddScoped<ITestForgeGenerator, TestForgeGenerator>();
        services.AddSingleton<IFfmpegSetupService>(_ => new FfmpegSetupService());

        services.AddScoped<DreamingSettings>();
        services.AddScoped<DreamingActivitySignal>();
        services.AddScoped<DreamingStore>();
        services.AddScoped<UsageMeter>();
        // The factory captures this scope's provider and ignores its argument, so the provider is
        // resolved only when a dream actually asks for it.
        services.AddScoped<DreamProviderFactory>(sp =>
            new DreamProviderFactory(_ => ResolveDreamProviderAsync(sp)));
        services.AddScoped<DreamingService>();

        return services;
    }

    internal static async Task<IVlmProvider> ResolveDreamProviderAsync(
        IServiceProvider services)
    {
        var resolver = services.GetRequiredService<VlmProviderResolver>();
        var serverAddress = InferenceConfig.EndpointOf(
            services.GetService<IConfigService>());
        // Missing hub credentials become HubCredentials.None rather than null, so the workspace
        // and header reads below need no null check.
        var hubCredentials = HubCredentials.Current(services) ?? HubCredentials.None;
        // Without a config service or a stored DreamingConfig, the model comes from a default
        // DreamingConfig.
        var feature = services.GetService<IConfigService>()?
            .Get<DreamingConfig>() is { } config
            ? config.Model
            : new DreamingConfig().Model;
        var provider = await resolver.ResolveFeatureAsync(
            feature,
            DreamingFeature,
            hubCredentials.WorkspaceId,
            hubCredentials.AuthorizationHeader,
            serverAddress);
        // The wrapper attributes this provider's usage to "dreaming".
        return new UsageTrackingVlmProvider(provider, "dreaming");
    }

    public static IServiceCollection AddLiveRunServices(
        this IServiceCollection services)
    {
        return services;
    }
}
