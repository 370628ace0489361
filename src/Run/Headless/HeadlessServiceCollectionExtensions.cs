using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Operations.Run.Engine.Reporting;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Run.Headless;

internal static class HeadlessServiceCollectionExtensions
{
    /// <summary>
    /// Registers only what every command of the tool needs: the configuration, the model host and the
    /// provider catalogue.
    /// </summary>
    public static IServiceCollection AddHeadless(
        this IServiceCollection services,
        CliConfiguration configuration
    )
    {
        services.AddSingleton(configuration);
        // This host carries no run model; AddHeadlessRun adds a second host for a run.
        services.AddSingleton<IModelHost>(new HeadlessModelHost(configuration));
        services.AddSingleton<ModelProviderService>();
        return services;
    }

    public static IServiceCollection AddHeadlessRun(
        this IServiceCollection services,
        RunArgs options,
        HeadlessRunSetup setup,
        RunSecrets secrets,
        IExecutionReportQueue? reports
    )
    {
        // If AddHeadless was also called, this IModelHost registration comes later and wins single
        // resolution.
        services.AddSingleton<ISurfaceService>(setup.Surfaces);
        services.AddSingleton<IModelHost>(
            new HeadlessModelHost(options.Configuration, new HeadlessRunModel(options, setup))
        );
        services.AddSingleton<IRunSecretsSource>(new HeadlessStoredSecrets(secrets));
        services.AddSingleton<IDesktopAnalytics>(options.Analytics);
        // The report queue is optional, so consumers must accept it being absent from the
        // container.
        if (reports is not null)
            services.AddSingleton(reports);

        // The runner is registered last, after everything it takes from the container.
        services.AddSingleton<RunnerService>();
        return services;
    }
}
