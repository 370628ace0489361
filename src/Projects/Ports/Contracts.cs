using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Projects.Devices;
using BridaVan.TestCenter.Domain;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.TestCenter.Services;

namespace BridaVan.Projects.Ports;

/// <summary>
/// Applies a change to the trigger list and reports where the result ended up.
/// </summary>
public interface ITriggerEdits
{
    /// <summary>
    /// change receives the current triggers and returns the full replacement list, not a delta.
    /// </summary>
    Task<TriggerPlacement> EditAsync(
        ProjectRoot root,
        Func<IReadOnlyList<Trigger>, IReadOnlyList<Trigger>> change,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Nobody means no side holds the triggers after the edit.
/// </summary>
public enum TriggerPlacement
{
    RunService,

    App,

    Nobody,

    ByRunService = RunService,

    ByDesktop = App
}

/// <summary>
/// Changed fires when Current is replaced; Current is null when no project is open.
/// </summary>
public interface ICurrentProject
{
    Project? Current { get; }
    event Action Changed;
}

public interface IDeviceCatalog
{
    Task<IReadOnlyList<DeviceAvailability>> ListAsync(ProjectRoot root, CancellationToken cancellationToken = default);
}

public interface IDeviceProfiles
{
    Task<ProjectDeviceList> ReadAsync(ProjectRoot root, CancellationToken cancellationToken = default);

    /// <summary>
    /// expected is the revision last read; a save based on an older revision can be refused as
    /// changed since read.
    /// </summary>
    Task<DeviceEntry> SaveAsync(
        ProjectRoot root,
        DeviceDraft draft,
        Revision expected,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(ProjectRoot root, string id, CancellationToken cancellationToken = default);

    Task<ProvisionOptions> OptionsAsync(DeviceDraftKind kind, CancellationToken cancellationToken = default);

    Task SeedTemplateAsync(ProjectRoot root, CancellationToken cancellationToken = default);
}

public interface IRunExecution
{
    /// <summary>
    /// Returns a handle whose run id is used for cancel and live queries.
    /// </summary>
    Task<RunHandle> StartAsync(ProjectRoot root, ProjectRunOrder order, CancellationToken cancellationToken = default);

    Task CancelAsync(string runId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns at most maxSteps steps starting at fromStep, so a viewer can page through a long
    /// run.
    /// </summary>
    Task<RunLive> LiveAsync(string runId, int fromStep, int maxSteps, CancellationToken cancellationToken = default);

    /// <summary>
    /// Tells whether the run folder is still in use by execution.
    /// </summary>
    Task<bool> HoldsAsync(ProjectRoot root, string runFolder, CancellationToken cancellationToken = default);
}

public interface IRunsFinished
{
    event Action RunFinished;
}

public interface IUserAccount
{
    bool SignedIn { get; }

    bool BridaVanEmployee { get; }
}

public interface IForgeEntitlements
{
    /// <summary>
    /// HasModel gates forge generation; VideoAllowed gates video input.
    /// </summary>
    bool HasModel { get; }
    bool VideoAllowed { get; }
}

public interface IProjectConfigurations
{
    /// <summary>
    /// Gives the configuration service for one project root.
    /// </summary>
    IConfigService For(ProjectRoot root);
}
