using BridaVan.Devices.Declarations.Drivers;
using BridaVan.Devices.Declarations.Setup;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Devices.Services;

/// <summary>
/// Wires the device core. Also the composition root for <see cref="DriverService"/>: it
/// resolves the registered <see cref="IDriverFactory"/> and <see cref="IClientFactory"/>
/// enumerables and hands over the <see cref="MaterializationService"/> and profile service.
/// </summary>
public static class DeviceServiceCollectionExtensions
{
    public static IServiceCollection AddDeviceServices(this IServiceCollection services)
    {
        // Framework defaults for the contracts — singletons, Try* so a host's own
        // registration wins over the default.
        services.TryAddSingleton<ILeaseStore, InMemoryLeaseStore>();
        // TryAdd variants register only when the host has not already registered the contract.
        services.TryAddSingleton<IInstanceLocks, InProcessInstanceLocks>();
        // A factory lambda, so the three enumerables are resolved from the container when
        // SetupService is first requested; an empty registration yields an empty sequence.
        services.TryAddSingleton(sp => new SetupService(
            sp.GetServices<ISetup>(),
            sp.GetServices<IDriverFactory>(),
            sp.GetServices<BridaVan.Devices.Declarations.Provisioning.IProvisioner>()));

        // The profile↔instance binding.
        services.TryAddSingleton<MaterializationService>();

        return services;
    }

    /// <summary>
    /// Constructs the driver service composition with the optional
    /// <see cref="DriverServiceOptions"/> and materialization service read from the host's
    /// own DI container.
    /// </summary>
    public static DriverService CreateDriverService(IServiceProvider services)
    {
        // Options are optional; with none registered, client pooling defaults to on.
        var options = services.GetService<DriverServiceOptions>();
        // MaterializationService and DeviceProfileService use GetService, so either may be null
        // when the host never registered them. DeviceProfileService is not registered by
        // AddDeviceServices.
        return new DriverService(
            services.GetServices<IDriverFactory>(),
            services.GetServices<IClientFactory>(),
            options?.PoolClients ?? true,
            services.GetService<MaterializationService>(),
            services.GetService<DeviceProfileService>());
    }
}
