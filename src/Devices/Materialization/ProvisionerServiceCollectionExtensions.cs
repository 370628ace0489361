using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.Idp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

using BridaVan.DeviceManagement.Provisioning.Idp;

namespace BridaVan.Devices.Materialization;

/// <summary>
/// Registers every device kind's provisioner as a singleton, each exposed through the same seams so
/// consumers resolving IEnumerable of IProvisioner or IInstanceDiscovery see all kinds.
/// </summary>
public static class ProvisionerServiceCollectionExtensions
{
    public static IServiceCollection AddProvisioners(this IServiceCollection services)
    {
        // Concrete, then the declared seams (either seam reuses the same instance).
        services.AddSingleton(sp =>
            new AndroidEmulatorProvisioner(
                sp.GetRequiredService<BridaVan.Devices.Setup.Android.AndroidSdk>(),
                sp.GetRequiredService<BridaVan.Devices.Setup.Android.AndroidSdkSetup>()));
        // Forwarding to the concrete registration keeps one instance per kind; registering the
        // type directly here would build a second, separate provisioner.
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IProvisioner>(
            sp => sp.GetRequiredService<AndroidEmulatorProvisioner>());
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IInstanceDiscovery>(
            sp => sp.GetRequiredService<AndroidEmulatorProvisioner>());

        // The iOS provisioner is built by the container from its constructor, unlike the Android
        // one which is given its dependencies by hand.
        services.AddSingleton<IosSimulator.IosSimulatorProvisioner>();
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IProvisioner>(
            sp => sp.GetRequiredService<IosSimulator.IosSimulatorProvisioner>());
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IInstanceDiscovery>(
            sp => sp.GetRequiredService<IosSimulator.IosSimulatorProvisioner>());

        // The IdP kind, alongside like any other kind.
        services.TryAddSingleton<IIdpCredentials>(sp => new SecureIdpCredentials(
            sp.GetService<BridaVan.Configuration.IConfigService>(),
            sp.GetService<Microsoft.Extensions.Configuration.IConfiguration>()));
        // The client and provisioner below share the single IIdpCredentials singleton, so endpoint
        // lookup and request signing use the same credentials.
        services.AddSingleton(sp =>
        {
            var credentials = sp.GetRequiredService<IIdpCredentials>();
            return new IdpApiClient(
                http: IdpHttp(credentials),
                resolveEndpoint: credentials.GetEndpointAsync);
        });
        services.AddSingleton(sp => new IdpProvisioner(
            client: sp.GetRequiredService<IdpApiClient>(),
            credentials: sp.GetRequiredService<IIdpCredentials>(),
            answers: sp.GetRequiredService<BridaVan.Devices.Declarations.Drivers.AgentOsProbe>()));
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IProvisioner>(
            sp => sp.GetRequiredService<IdpProvisioner>());
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IInstanceDiscovery>(
            sp => sp.GetRequiredService<IdpProvisioner>());
        // The IdP provisioner's Access is also offered as an ISetup, alongside the kinds' other
        // setup steps.
        services.AddSingleton<BridaVan.Devices.Declarations.Setup.ISetup>(
            sp => sp.GetRequiredService<IdpProvisioner>().Access);

        // The adb bridge, resolved from the configuration.
        services.AddSingleton(sp => BridaVan.Devices.Materialization.Adb.AdbService.Over(
            sp.GetService<BridaVan.Configuration.IConfigService>()));
        // Adb devices are only discovered, not provisioned, so this kind has no IProvisioner
        // registration.
        services.AddSingleton<BridaVan.Devices.Declarations.Provisioning.IInstanceDiscovery,
            BridaVan.Devices.Materialization.Adb.AdbDeviceDiscovery>();

        return services;
    }

    // Authenticated calls to the IdP: each request signed by the handler.
    private static System.Net.Http.HttpClient IdpHttp(IIdpCredentials credentials) =>
        BridaVan.App.Http.AppHttp.Client()
            .WithHandler(new IdpAuthHandler(credentials) { InnerHandler = new System.Net.Http.HttpClientHandler() })
            .Build();
}
