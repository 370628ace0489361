using BridaVan.Projects.Deletion;
using BridaVan.Projects.Devices;
using BridaVan.Projects.Extending;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Reports;
using BridaVan.Projects.Runs;
using BridaVan.Projects.Triggers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BridaVan.Projects;

/// <summary>
/// Registration for the project services.
///
/// The lifetime is an <b>argument</b>, singleton by default. The registrations use
/// <c>TryAdd</c>, so a registration made earlier in the same collection keeps winning:
/// the argument governs a fresh registration, the guard governs a repeated one.
/// </summary>
public static class ProjectServiceCollectionExtensions
{
    /// <summary>
    /// Registers the plan services: <see cref="PlanService"/> (the project's plan/act
    /// trees), <see cref="TriggerService"/> (its triggers), the project settings
    /// (<see cref="ProjectSettings"/>) and the <see cref="ReportService"/>.
    /// </summary>
    public static IServiceCollection AddProjectServices(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // TryAdd matches on service type only, so an earlier registration of PlanService with any
        // lifetime or factory is kept.
        services.TryAdd(new ServiceDescriptor(typeof(PlanService), typeof(PlanService), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(TriggerService), typeof(TriggerService), lifetime));
        // Project settings: the single TryAdd point for the settings record.
        services.TryAdd(
            new ServiceDescriptor(typeof(ProjectSettings), typeof(ProjectSettings), lifetime));

        // Report: always a singleton unless registered before.
        services.TryAddSingleton<ReportService>();
        return services;
    }

    /// <summary>
    /// Registers the run services: <see cref="ProjectRuns"/> and
    /// <see cref="ProjectDeletion"/>.
    /// </summary>
    public static IServiceCollection AddProjectRuns(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        // Either service registered beforehand is left as it is, and the other is still added.
        services.TryAdd(new ServiceDescriptor(typeof(ProjectRuns), typeof(ProjectRuns), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ProjectDeletion), typeof(ProjectDeletion), lifetime));
        return services;
    }

    /// <summary>
    /// Registers the device services: <see cref="ProjectDevices"/> and the
    /// device-setups store (<see cref="DeviceSetups"/>).
    /// </summary>
    public static IServiceCollection AddProjectDevices(
        this IServiceCollection services,
        ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        services.TryAdd(new ServiceDescriptor(typeof(ProjectDevices), typeof(ProjectDevices), lifetime));

        // DeviceSetups is always added as a singleton, unaffected by the lifetime passed in.
        services.TryAddSingleton<DeviceSetups>();
        return services;
    }
}
