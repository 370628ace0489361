using System;
using System.Net.Http;
using BridaVan.App;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Shared;
using BridaVan.Shared.Analytics;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Analytics;

/// <summary>
/// Registers the analytics pipeline — the App places it above the <c>run</c> kernel, so
/// the kernel depends on <see cref="IDesktopAnalytics"/> while the analytics package holds
/// the implementation and its PostHog dependency. Without a key and a host the
/// pipeline is inert and the kernel gets <see cref="NoAnalytics"/>.
/// </summary>
public static class AnalyticsComposition
{
    public static IServiceCollection AddDesktopAnalytics(
        this IServiceCollection services,
        IConfiguration configuration
    )
    {
        // The store is built with GetService, so a missing ILocalStorage reaches it as null
        // instead of failing resolution.
        services.AddSingleton(sp => new AnalyticsInstallationStore(sp.GetService<ILocalStorage>()));

        // Settings are read once, when the singleton is first resolved; a later configuration
        // change does not reach it.
        services.AddSingleton<IDesktopAnalytics>(sp => Create(
            AnalyticsSettings.From(configuration),
            sp.GetRequiredService<AnalyticsConsentStore>(),
            sp.GetRequiredService<AnalyticsInstallationStore>(),
            new AnalyticsSource(AnalyticsClient.App, VersionInfo.App(), SdkVersion(), null)
        ));

        return services;
    }

    /// <summary>
    /// The pipeline, shared with the CLI.
    /// </summary>
    public static IDesktopAnalytics Create(
        AnalyticsSettings settings,
        AnalyticsConsentStore consent,
        AnalyticsInstallationStore installation,
        AnalyticsSource source
    )
    {
        // A missing key or host yields the no-op instance, so DesktopAnalytics.Create, which
        // throws in that case, is never reached from here.
        if (!settings.IsConfigured)
        {
            return NoAnalytics.Instance;
        }

        var analytics = DesktopAnalytics.Create(
            settings,
            new AnalyticsGate(consent, installation, keyConfigured: true, Environment.GetEnvironmentVariable),
            source
        );
        // The first gate refresh is started without awaiting; until it finishes the gate stays
        // closed and events are dropped.
        _ = analytics.RefreshAsync();
        return analytics;
    }

    public static string? SdkVersion() => AppVersion.Version;
}
