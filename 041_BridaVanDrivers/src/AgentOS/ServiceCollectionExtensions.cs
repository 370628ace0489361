using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Web;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Drivers.AgentOS;

/// <summary>
/// Dependency-injection wiring for the AgentOS driver.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the transport-config singleton and the singleton driver factories.
    /// </summary>
    public static IServiceCollection AddBridaVanAgentOSDrivers(this IServiceCollection services)
    {
        // The factory lambda runs once, on first resolve. localStorage is captured then and reused
        // for every client built.
        services.AddSingleton(sp =>
        {
            // The controller path travels as live DataStore data, not a captured snapshot —
            // resolve it from the DataStore at each send, so later updates take effect without
            // rebuilding the client cache.
            var localStorage = sp.GetService<ILocalStorage>();
            return new AgentOSClientOptions(Factory: (host, port, useProxy) =>
            {
                // GetService returns null when no ILocalStorage is registered. The client then
                // gets no getControllerPath callback and no DataStore lookup happens.
                Func<CancellationToken, Task<string?>>? getControllerPath = localStorage == null
                    ? null
                    : _ => localStorage.GetAsync("agentos.controller_path");
                // Each factory call creates a new ControllerAgentOSClient. Any sharing per (host,
                // port, protocol) is left to the code consuming these options.
                return new ControllerAgentOSClient(host, port, useProxy: useProxy, getControllerPath: getControllerPath);
            }, PoolClients: true);
        });
        // Factories are registered as ready instances, and each builds a new driver for every
        // profile it is given.
        services.AddSingleton(new WebBrowserDriverFactory(profile => new WebBrowserDriver(profile)));
        services.AddSingleton(new AndroidDeviceDriverFactory(profile => new AndroidDeviceDriver(profile)));
        services.AddSingleton(new IosSimulatorDriverFactory(profile => new IosSimulatorDriver(profile)));
        return services;
    }
}

/// <summary>
/// Transport construction settings. Plain record: <c>Factory</c> is the host↔client seam —
/// the default builds controller-backed clients over TCP or the bridavan-proxy protocol
/// (<c>metadata["host"]</c> = <c>"bridavan-proxy"</c>); a host can supply its own factory and
/// clear <see cref="PoolClients"/> for the <c>driverLifetime: perExecution</c> mode.
///
/// <para>
/// Transports are shared per <c>(host, port, protocol)</c>: two profiles naming the same
/// controller share one client and one display resolution, and two handles on that client can
/// bind the same display/window — drive one display or window from one handle.
/// </para>
/// </summary>
public sealed record AgentOSClientOptions(
    Func<string, int, bool, AgentOSClient> Factory,
    bool PoolClients);
