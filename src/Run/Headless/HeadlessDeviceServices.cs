using BridaVan.AppData.Storage;
using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Materialization;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Operations.Run.Engine;
using BridaVan.Shared;
using BridaVan.Shared.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.Run.Headless;

/// <summary>
/// The drivers, composed inside the process that uses them.
/// </summary>
internal static class HeadlessDeviceServices {
    /// <summary>
    /// The provisioners the CLI refuses, each with the reason it gives.
    /// </summary>
    internal static readonly SurfaceServiceOptions SurfaceOptions = new() {
        RefusedProvisioners = new Dictionary<string, string> {
            ["idp"] = "provisions a remote VM, which the CLI does not do. Connect it in BridaVan Desktop, then run on a profile that points at its host.",
        },
    };

    /// <summary>
    /// The project root is set before the tracker reaches storage, so nothing can resolve against
    /// an unset root.
    /// </summary>
    internal static ServiceProvider Compose(RunArgs options, IReadOnlyList<Profile> project) {
        ProjectRootTracker projectRoot = new();
        projectRoot.Set(options.ProjectRoot);

        DeviceProfileService profiles = new();
        // The service gets the whole project, not only the picked device, so an environment's
        // members and their variables can be resolved.
        profiles.ReplaceAll(project);

        ServiceCollection services = new();
        services.AddSingleton<IConfigService>(options.Configuration.ConfigOf(options.ProjectRoot));
        services.AddSingleton<IProjectRuntimeStorage>(new ProjectRuntimeStorage(projectRoot));
        services.AddSingleton<IInstanceLocks>(new FileInstanceLocks(AppDataPaths.LocksDir));
        services.AddSingleton(profiles);
        services.AddDevices();
        // Registered as a factory, it is built lazily, only after every singleton above is already
        // in the collection.
        services.AddSingleton<DriverService>(DeviceServiceCollectionExtensions.CreateDriverService);

        // The engine's extension seams.
        services.AddExtending();
        services.AddSingleton(provider => new SurfaceService(
            provider.GetRequiredService<DriverService>(),
            provider.GetRequiredService<ExtendingService>(),
            SurfaceOptions));
        return services.BuildServiceProvider();
    }

    /// <summary>Composes the drivers and waits until the profile is materialized.</summary>
    public static async Task<ServiceProvider> OpenAsync(Profile profile, IReadOnlyList<Profile> project,
        RunArgs options, CancellationToken cancellationToken = default) {
        ServiceProvider provider = Compose(options, project);
        try {
            // Reconciled rather than acquired: a headless process always starts a
            // profile's session on demand, so whatever an earlier run left alive has no
            // holder and is released before this one starts.
            await provider.GetRequiredService<MaterializationService>().ReconcileLeasesAsync(cancellationToken).ConfigureAwait(false);
            return provider;
        } catch (Exception exception) when (exception is not OperationCanceledException && Boundary.Tolerates(exception)) {
            await provider.DisposeAsync().ConfigureAwait(false);
            throw new DeviceConnectException(profile.Name, exception);
        } catch (OperationCanceledException) {
            await provider.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Ends the profile's session and closes the container.
    /// </summary>
    /// <remarks>
    /// The container is closed whether or not ending the session succeeded.
    /// </remarks>
    public static IAsyncDisposable Leaving(ServiceProvider provider, Profile profile) => new Leave(provider, profile);

    private sealed class Leave(ServiceProvider provider, Profile profile) : IAsyncDisposable {
        public async ValueTask DisposeAsync() {
            try {
                await provider.GetRequiredService<DriverService>().DisconnectAsync(profile.Id)
                    .ConfigureAwait(false);
            } finally {
                // Disposal runs in finally, so a failed disconnect still closes the container and
                // releases whatever it holds.
                await provider.DisposeAsync().ConfigureAwait(false);
            }
        }
    }
}
