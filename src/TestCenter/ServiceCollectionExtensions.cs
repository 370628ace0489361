using System;
using BridaVan.Configuration;
using BridaVan.Projects;
using BridaVan.Projects.Ports;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Git;
using BridaVan.TestCenter.Services.Forge;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.TestCenter;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTestCenterServices(this IServiceCollection services)
    {
        services.AddScoped<ProjectManager>();
        // Resolves to the same scoped ProjectManager instance, so both registrations share one
        // state per scope. A type mapping here would create a second, separate manager.
        services.AddScoped<IProjectScope>(sp => sp.GetRequiredService<ProjectManager>());
        services.AddScoped(_ => new TriggerLease(TriggerHolder.App));
        services.AddScoped<ProjectTriggers>();
        services.AddScoped<ITriggerEdits, AppTriggerEdits>();
        // TryAdd keeps an implementation the host registered first. GetService passes null when no
        // IConfigService is registered, rather than throwing.
        services.TryAddScoped<IProjectConfigurations>(sp
            => new AppProjectConfigurations(
                sp.GetService<IConfigService>(),
                sp.GetRequiredService<IProjectScope>()));
        services.AddProjectServices(ServiceLifetime.Scoped);
        services.AddScoped<FileTreeState>();
        // TryAdd lets a host or test register its own TimeProvider before this runs.
        services.TryAddSingleton(TimeProvider.System);
        services.AddScoped<EditorTabState>();
        services.AddScoped<GitCommitDrafts>();
        services.AddScoped<ScheduleBinder>();
        services.AddScoped<TestForgeIngestion>();
        services.AddScoped<IntegrationConnectService>();
        services.TryAddSingleton<ISystemPermissions, UnsupportedSystemPermissions>();
        // Null implementations of the platform-specific pickers, for hosts that register none
        // of their own.
        services.TryAddSingleton<IOpenFilePicker, NullOpenFilePicker>();
        services.TryAddSingleton<ISaveFilePicker, NullSaveFilePicker>();

        return services;
    }
}
