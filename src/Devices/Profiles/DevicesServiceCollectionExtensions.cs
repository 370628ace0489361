using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Drivers;
using BridaVan.Devices.Materialization;
using BridaVan.Devices.Services;
using BridaVan.Devices.Setup;
using BridaVan.Shared.Storage;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// Registers the device services together with <see cref="DevicesFile"/>,
/// its catalog and the lease store.
/// </summary>
public static class DevicesServiceCollectionExtensions
{
    public static IServiceCollection AddDevices(
        this IServiceCollection services,
        string? agentOsDownloadFormat = null) =>
        services
            .AddDrivers()
            .AddDeviceProvisioning(agentOsDownloadFormat);

    public static IServiceCollection AddDeviceProvisioning(
        this IServiceCollection services,
        string? agentOsDownloadFormat = null)
    {
        // The catalog is the format: its scans decide which spec types
        // deserialize. The default names the packages a process is built on;
        // a consumer with a spec outside them rebinds this registration —
        // TryAddSingleton keeps that rebinding.
        services.TryAddSingleton<SpecCatalog>(_ => DevicesFile.DefaultCatalog());
        // Built from the registered catalog, not the default, so a consumer's rebound catalog also
        // governs how devices.json is read and written.
        services.TryAddSingleton(sp => new DevicesFile(sp.GetRequiredService<SpecCatalog>()));
        // Without project runtime storage, leases live only in memory and are lost with the
        // process; with storage they are persisted using the same catalog.
        services.TryAddSingleton<ILeaseStore>(sp =>
        {
            IProjectRuntimeStorage? storage = sp.GetService<IProjectRuntimeStorage>();
            return storage is null
                ? new InMemoryLeaseStore()
                : new FileLeaseStore(storage, sp.GetRequiredService<SpecCatalog>());
        });
        // The registrations above come first so the services added here can resolve the file,
        // catalog and lease store.
        return services
            .AddAgentOsProbe()
            .AddDeviceSetups(agentOsDownloadFormat)
            .AddProvisioners()
            .AddDeviceServices();
    }
}
