using BridaVan.Devices.DeviceCenter.Services;
using BridaVan.Devices.DeviceCenter.Services.Onboarding;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine.Reporting;
using BridaVan.Projects.Ports;
using BridaVan.Shared.Auth;
using BridaVan.Shared.Onboarding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Devices.DeviceCenter;

/// <summary>Wires the DeviceCenter's services into the app's container.</summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Services under <c>BridaVan.Devices.Services.*</c>, <c>BridaVan.Devices.Profiles.*</c>, and
    /// <c>BridaVan.Devices.DeviceCenter.*</c>, plus the two ports project services use to reach the devices feature — register
    /// this alongside the project services so the facade resolves.
    /// </summary>
    public static IServiceCollection AddDeviceCenterServices(this IServiceCollection services)
    {
        services.AddScoped<DriverService>(DeviceServiceCollectionExtensions.CreateDriverService);
        // TryAdd keeps an IControllerProcesses the host registered earlier; the plain Add calls
        // around it would register duplicates if this method ran twice.
        services.TryAddSingleton<IControllerProcesses, SystemControllerProcesses>();
        services.AddScoped<ControllerRestartService>();
        services.AddScoped<DeviceStateResolver>();
        services.AddScoped<DeviceProfileService>();
        services.AddScoped<ProjectProfileBinder>();
        // GetService passes null for a provisioner that isn't registered, so the resolver must
        // cope with either one missing.
        services.TryAddSingleton(sp => new DeviceOptionsResolver(
            sp.GetService<AndroidEmulatorProvisioner>(),
            sp.GetService<IosSimulatorProvisioner>()));
        services.AddScoped<IDeviceProfiles, AppDeviceProfiles>();
        // TryAdd lets a host's own IUserAccount, registered before this call, win over
        // AppUserAccount.
        services.TryAddScoped<IUserAccount, AppUserAccount>();
        services.AddProjectDevices(ServiceLifetime.Scoped);
        services.AddScoped<SetupHintDismissals>();
        services.AddScoped<TemplateProjectService>();
        // one shared device setup service, also served as IDeviceSetup.
        services.AddSingleton<DeviceSetupService>();
        // A factory rather than a type mapping, so IDeviceSetup hands out the same singleton
        // instead of building a second one.
        services.AddSingleton<IDeviceSetup>(sp => sp.GetRequiredService<DeviceSetupService>());
        services.TryAddSingleton<IPdfBrowserInstaller, PdfBrowserInstaller>();
        return services;
    }
}
