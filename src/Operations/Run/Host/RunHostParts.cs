using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.Shared.Secrets;

namespace BridaVan.Operations.Run.Host;

/// <summary>What a <see cref="RunHost"/> is built from.</summary>
/// <param name="Version">The version the host reports, so a window of another version knows it.</param>
/// <param name="WorkerCommand">The worker each run is handed to.</param>
/// <param name="Projects">The project whose triggers the host watches.</param>
/// <param name="Devices">The device profiles a trigger's runs are resolved against.</param>
/// <param name="ProfilesOf">A project's own device profiles.</param>
/// <param name="SecretsOf">The secrets a project's triggers may read (mail accounts), or none.</param>
/// <param name="Configuration">The settings the queue's parallel limit is read from, or none for the built-in limit.</param>
/// <param name="TriggerInterval">How often the triggers are polled, or <c>null</c> for the runtime's own tick.</param>
/// <param name="SignInOf">The account the host runs under, or <c>null</c> when none is signed in.</param>
public sealed record RunHostParts(
    string Version,
    RunnerCommand WorkerCommand,
    WatchedProjectStore Projects,
    DeviceProfileService Devices,
    Func<string, IReadOnlyList<Profile>> ProfilesOf,
    Func<IProjectScope, ISecretStore?> SecretsOf,
    IConfigService? Configuration,
    TimeSpan? TriggerInterval,
    Func<Task<RunHostSignIn?>> SignInOf)
{
    /// <summary>How long the host goes on without a run or a watched project before it ends; <c>null</c> never.</summary>
    public TimeSpan? IdleEnd { get; init; }
}
