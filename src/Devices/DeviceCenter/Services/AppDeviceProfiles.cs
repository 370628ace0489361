using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Persistence;
using BridaVan.Projects.Devices;
using BridaVan.Projects.Ports;
using BridaVan.Shared.Onboarding;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using File = System.IO.File;

namespace BridaVan.Devices.DeviceCenter.Services;

/// <summary>
/// Device profiles over the device-center service,
/// implementing the project-agnostic <see cref="IDeviceProfiles"/> port.
/// </summary>
/// <remarks>
/// The project is which project's <c>devices.json</c> belongs to. When the project that owns the file is open,
/// read and save go through the open project's profiles, while a project that is not open is read from and
/// written to its file on disk.
/// </remarks>
public sealed class AppDeviceProfiles(
    ProjectProfileBinder binder,
    DeviceProfileService profiles,
    ProjectManager projects,
    OnboardingJourney journey,
    DevicesFile? devicesFile = null,
    MaterializationService? provisioning = null,
    DeviceOptionsResolver? options = null) : IDeviceProfiles
{
    /// <summary>
    /// With no DevicesFile injected, a fresh one over null is used, so reads and writes of closed
    /// projects still work.
    /// </summary>
    private readonly DevicesFile _file = devicesFile ?? new DevicesFile(null);

    /// <inheritdoc/>
    public Task<ProjectDeviceList> ReadAsync(ProjectRoot root, CancellationToken cancellationToken = default)
    {
        var (all, revision) = Load(root);
        var entries = new List<DeviceEntry>();
        entries.AddRange(all.Select(Entry));
        return Task.FromResult(new ProjectDeviceList(entries, revision));
    }

    /// <inheritdoc/>
    public async Task<DeviceEntry> SaveAsync(
        ProjectRoot root, DeviceDraft draft, Revision? expected, CancellationToken cancellationToken = default)
    {
        var (all, revision) = Load(root);
        // A null expected skips the check and saves over any change. A missing file has a null
        // revision, so a non-null expected is refused then.
        if (expected is not null && expected != revision)
        {
            throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead,
                $"devices.json of {root.Path} changed since it was read. Read the device again, then save it.");
        }

        // Apply gives the saved profile and the full list with it merged; only a closed project
        // writes that list, while an open one goes through the binder.
        var (saved, updated) = DraftProfiles.Apply(draft, all);
        if (!IsOpen(root))
        {
            await _file.WriteAsync(DevicesFile.PathIn(root.Path), updated, cancellationToken).ConfigureAwait(false);
        }
        else if (all.Any(p => p.Id == saved.Id))
        {
            // The id is looked up in the profiles loaded before Apply: a known id updates, a new
            // one adds.
            await binder.UpdateAsync(saved.Id, saved, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await binder.AddAsync(saved, cancellationToken).ConfigureAwait(false);
        }

        return Entry(saved);
    }

    /// <inheritdoc/>
    public async Task RemoveAsync(ProjectRoot root, string id, CancellationToken cancellationToken = default)
    {
        var (all, _) = Load(root);
        // An unknown id is refused before anything is written, whether the project is open or not.
        if (!all.Any(p => p.Id == id))
        {
            throw ProjectOperationException.Refused(ProjectRefusal.NotFound, $"The project has no device '{id}'.");
        }

        if (IsOpen(root))
        {
            await binder.RemoveAsync(id, cancellationToken).ConfigureAwait(false);
            return;
        }

        await _file.WriteAsync(
            DevicesFile.PathIn(root.Path), all.Where(p => p.Id != id), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public Task<ProvisionOptions> OptionsAsync(DeviceDraftKind kind, CancellationToken cancellationToken = default)
        => (options
                ?? new DeviceOptionsResolver(android: null, ios: null))
            .ResolveAsync(kind, cancellationToken);

    /// <inheritdoc/>
    public async Task SeedTemplateAsync(ProjectRoot root, CancellationToken cancellationToken = default)
    {
        var targets = await journey.GetTestTargetsAsync().ConfigureAwait(false);
        // Without a MaterializationService there are no suggested devices; seeding then rests on
        // the test targets alone.
        IReadOnlyList<DeviceProfile> suggested = provisioning is null
            ? []
            : await provisioning.SuggestDefaultsAsync(cancellationToken).ConfigureAwait(false);
        _file.SeedIfMissing(root.Path, TemplateDevices.Order(targets, suggested));
    }

    /// <summary>
    /// Open only when the current project's path gives the same ProjectRoot; no current project
    /// means closed.
    /// </summary>
    private bool IsOpen(ProjectRoot root)
        => projects.Current is { } open && ProjectRoot.Of(open.FullPath) == root;

    /// <summary>Where the devices actually are: the open project's, else the file on disk.</summary>
    private (IReadOnlyList<Profile> Profiles, Revision? Revision) Load(ProjectRoot root)
    {
        var path = DevicesFile.PathIn(root.Path);
        var exists = File.Exists(path);
        // The revision always comes from the bytes on disk, even for an open project whose
        // profiles are served from memory.
        var revision = exists ? Revision.Of(File.ReadAllBytes(path)) : null;
        if (IsOpen(root))
        {
            return (profiles.Profiles, revision);
        }

        // A missing file reads as no devices with a null revision.
        return exists ? (_file.Read(path), revision) : (Array.Empty<Profile>(), null);
    }

    private static DeviceEntry Entry(Profile profile)
        => new(
            profile.Id,
            profile.Name,
            DeviceDraftKinds.Name(DraftProfiles.KindOf(profile)),
            DraftProfiles.SettingsOf(profile));
}
