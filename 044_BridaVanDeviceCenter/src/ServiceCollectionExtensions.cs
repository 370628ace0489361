using BridaVan.DeviceCenter.Services;
using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Adb;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.DeviceManagement.Provisioning.Idp;
using BridaVan.Drivers.AgentOS;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.DeviceCenter;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDeviceCenterServices(this IServiceCollection services)
    {
        // DeviceService is built from AgentOSClientOptions when the host registers them, and with
        // its parameterless constructor otherwise, so registration works with or without an agent
        // connection.
        services.AddScoped(sp =>
        {
            var opts = sp.GetService<AgentOSClientOptions>();
            return opts is not null
                ? new DeviceService(opts.Factory, opts.PoolClients)
                : new DeviceService();
        });
        services.AddScoped<SurfaceService>();
        services.AddScoped<DeviceStateResolver>();
        services.AddScoped<DeviceProfileService>();
        services.AddScoped<ProjectProfileBinder>();
        services.AddSingleton<AdbService>();
        return services;
    }

    public static IServiceCollection AddProvisioningServices(this IServiceCollection services)
    {
        services.AddSingleton<TargetProviderRegistry>();
        // Leases persist across runs only when the host supplies ILocalStorage; without it they
        // live in memory and are lost on restart.
        services.AddSingleton<ILeaseStore>(sp => sp.GetService<ILocalStorage>() is { } storage
            ? new FileLeaseStore(storage)
            : new InMemoryLeaseStore());
        services.AddSingleton<AndroidEmulatorProvisioner>();
        // Each provisioner is registered once as its concrete type and forwarded as IProvisioner,
        // so resolving either gives the same singleton and IEnumerable<IProvisioner> lists all
        // three.
        services.AddSingleton<IProvisioner>(sp => sp.GetRequiredService<AndroidEmulatorProvisioner>());
        services.AddSingleton<IosSimulatorProvisioner>();
        services.AddSingleton<IProvisioner>(sp => sp.GetRequiredService<IosSimulatorProvisioner>());
        services.AddSingleton<IIdpCredentials>(sp =>
            new SecureIdpCredentials(sp.GetService<ISecureStorage>(), sp.GetService<IConfiguration>()));
        services.AddSingleton(sp =>
        {
            var creds = sp.GetRequiredService<IIdpCredentials>();
            var http = new HttpClient(new IdpAuthHandler(creds) { InnerHandler = new HttpClientHandler() });
            // A blank BaseUrl leaves BaseAddress unset, so requests then need absolute URIs.
            if (!string.IsNullOrWhiteSpace(creds.BaseUrl))
            {
                var baseUrl = creds.BaseUrl.EndsWith('/') ? creds.BaseUrl : creds.BaseUrl + "/";
                http.BaseAddress = new Uri(baseUrl);
            }
            return new IdpApiClient(http);
        });
        services.AddSingleton(sp => new IdpProvisioner(
            sp.GetRequiredService<IdpApiClient>(),
            sp.GetRequiredService<IIdpCredentials>()));
        services.AddSingleton<IProvisioner>(sp => sp.GetRequiredService<IdpProvisioner>());
        services.AddSingleton<ProvisioningService>();
        return services;
    }
}
