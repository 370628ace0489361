using BridaVan.Devices.Drivers.Playwright;
using BridaVan.Configuration;
using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Drivers.Adb;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Drivers.Idb;
using BridaVan.Devices.Setup.AgentOs;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Devices.Drivers;

public static class DriverServiceCollectionExtensions
{
    public static IServiceCollection AddDrivers(this IServiceCollection services)
    {
        // Runs on first resolve. GetService returns null when no IConfigService is registered, and
        // that null is passed on as is.
        services.AddSingleton<IClientFactory>(sp =>
        {
            var config = sp.GetService<IConfigService>();
            return new AgentOSClientFactory((host, port, useProxy) =>
                new ControllerAgentOSClient(host, port, 1, useProxy,
                    AgentOsSettingsKeys.ControllerPathProvider(config)));
        });
        services.AddSingleton(new DriverServiceOptions(false));
        // All four factories are registered. IEnumerable<IDriverFactory> yields them in this
        // order, while a single IDriverFactory resolves to the last one.
        services.AddSingleton<IDriverFactory, AgentOSDriverFactory>();
        services.AddSingleton<IDriverFactory, WebBrowserDriverFactory>();
        services.AddSingleton<IDriverFactory, AndroidDeviceDriverFactory>();
        services.AddSingleton<IDriverFactory, IosSimulatorDriverFactory>();
        return services.AddAgentOsProbe();
    }

    /// <summary>
    /// Caps each probe attempt at four seconds.
    /// </summary>
    private static readonly TimeSpan AgentOsProbeAttemptTimeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Registers the TCP reachability probe, built on the client's own probe
    /// exchange. A probe registered before this one wins.
    /// </summary>
    public static IServiceCollection AddAgentOsProbe(this IServiceCollection services)
    {
        // TryAddSingleton does nothing if an AgentOsProbe is already registered.
        services.TryAddSingleton(new AgentOsProbe((host, port, cancellationToken) =>
            AgentOSClient.ProbeAsync(host, port, AgentOsProbeAttemptTimeout, cancellationToken)));
        return services;
    }
}
