using System.Threading;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Devices.DeviceCenter.Services;

/// <summary>
/// Binds the device-profile list to <c>devices.json</c> in the open project and keeps the two
/// live: persisted profiles <b>seed</b> the list when the project loads, and every list edit
/// <b>writes back</b> through <see cref="DeviceProfileService"/>. Host composition only: it
/// composes the device service and the project manager, which neither knows about the other.
/// </summary>
public sealed partial class ProjectProfileBinder : IDisposable
{
    private readonly DevicesFile _file;
    private readonly DeviceProfileService _profiles;
    private readonly ProjectManager _projects;
    private readonly DriverService _surface;
    private readonly MaterializationService? _provisioning;

    // The project we last bound to, and the lock + counter guarding the mirror of our own saves.
    private string? _boundProjectPath;
    private readonly Lock _mirrorGate = new();
    private long _saveGeneration;
    // Set while the open project's devices.json exists but could not be read; saves are refused
    // then, so the file on disk is not replaced by the list that is shown instead.
    private bool _readFailed;

    public ProjectProfileBinder(DeviceProfileService profiles, ProjectManager projects,
            DriverService surface, MaterializationService? provisioning = null,
            BridaVan.Devices.Declarations.Specs.SpecCatalog? catalog = null)
    {
        _profiles = profiles;
        _projects = projects;
        _surface = surface;
        _provisioning = provisioning;
        _file = new DevicesFile(catalog);
        _projects.Changed += OnProjectChanged;

        // Captured before the first Reload so a later Changed event can tell a switch from a
        // refresh of the same project.
        _boundProjectPath = _projects.Current?.FullPath;
        Reload(false);
    }

    /// <summary>Where the current project's profiles live; the UI shows this.</summary>
    public string? FilePath => _projects.Current is { } project
        ? DevicesFile.PathIn(project.FullPath) : null;

    /// <summary>Whether edits can be persisted right now (a project is open).</summary>
    public bool CanPersist => _projects.Current is not null;

    public async Task AddAsync(Profile profile, CancellationToken cancellationToken = default)
    {
        var next = _profiles.Profiles.Append(profile).ToList();
        // The file is written before the live list changes. If the save throws, for example
        // because no project is open, the list stays as it was.
        await SaveAsync(next, cancellationToken);
        MirrorSaved(next);
    }

    public async Task UpdateAsync(string id, Profile profile, CancellationToken cancellationToken = default)
    {
        var next = _profiles.Profiles.Select(p => p.Id == id ? profile : p).ToList();
        await SaveAsync(next, cancellationToken);
        MirrorSaved(next);
    }

    public async Task RemoveAsync(string id, CancellationToken cancellationToken = default)
    {
        var next = _profiles.Profiles.Where(p => p.Id != id).ToList();
        await SaveAsync(next, cancellationToken);
        MirrorSaved(next);
    }

    /// <summary>
    /// Reorders the list — persisted as the file's entry order, which re-seeds on every open.
    /// </summary>
    public async Task ReorderAsync(IReadOnlyList<string> orderedIds, CancellationToken cancellationToken = default)
    {
        var next = DeviceProfileService.ApplyOrder(_profiles.Profiles, orderedIds).ToList();
        await SaveAsync(next, cancellationToken);
        MirrorSaved(next);
    }

    /// <summary>
    /// Rewrites the persisted list with unique ids and returns the profiles whose id
    /// changed (in list order), so the caller can repoint whatever the old id held.
    /// </summary>
    public async Task<IReadOnlyList<Profile>> GiveUniqueIdsAsync(CancellationToken cancellationToken = default)
    {
        var current = _profiles.Profiles;
        // Captured before the save because MirrorSaved swaps the live list, and the old ids are
        // needed afterwards to tell which profiles were renamed.
        var next = new DeviceList(current).WithUniqueIds().ToList();
        await SaveAsync(next, cancellationToken);
        MirrorSaved(next);

        var renamed = new List<Profile>();
        // Pairs each new profile with the old one at the same index, so it relies on WithUniqueIds
        // keeping the list's count and order. With [a, a, b] becoming [a, a2, b], only the second
        // entry is returned.
        renamed.AddRange(next.Where((p, i) => p.Id != current[i].Id));
        return renamed.AsReadOnly();
    }

    /// <summary>Mirror a save we just performed into the live list.</summary>
    private void MirrorSaved(IList<Profile> saved)
    {
        lock (_mirrorGate)
        {
            // Bumped under the same lock as the list swap, so anything reading the counter under
            // this lock sees it move together with our own save.
            _saveGeneration++;
            _profiles.ReplaceAll(saved);
        }
    }

    private void OnProjectChanged()
    {
        var path = _projects.Current?.FullPath;
        // Paths are compared without regard to case, so the same folder reached through a
        // differently cased path counts as the same project and doesn't release sessions.
        var switched = !string.Equals(path, _boundProjectPath, StringComparison.OrdinalIgnoreCase);
        if (switched)
        {
            // Opening the first project has nothing to tear down; only a switch away from an open
            // project releases sessions.
            var hadProject = _boundProjectPath is not null;
            _boundProjectPath = path;
            // The previous project's sessions must not outlive the switch — release them.
            if (hadProject)
                _ = ReleasePreviousSessionsAsync();
        }
        // A plain change to the same project reloads with true, while a switch or the first open
        // reloads with false, so Reload can tell a refresh from a fresh bind.
        Reload(!switched);
    }

    private async Task ReleasePreviousSessionsAsync()
    {
        try { await _surface.DisconnectAllAsync(); }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            Console.WriteLine($"[ProjectProfileBinder] session teardown on project switch failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Merges the default profiles suggested by provisioning into the list — ids the
    /// project already holds win — and persists the merged list when it can.
    /// </summary>
    private async Task SeedProvisionedDefaultsAsync(string path)
    {
        if (_provisioning is null) return;
        IReadOnlyList<DeviceProfile> defaults;
        try
        {
            defaults = await _provisioning.SuggestDefaultsAsync();
            if (defaults.Count == 0) return;

            // Ids already in the list win: a profile the project already holds stays authoritative.
            var existing = _profiles.Profiles.Select(p => p.Id).ToHashSet();
            // Defaults whose id the project already holds are skipped, so a project edit is never
            // overwritten by a suggestion.
            var missing = defaults.Where(d => !existing.Contains(d.Id)).ToList();
            if (missing.Count == 0) return;
            var merged = _profiles.Profiles.Concat(missing).ToList();
            // A failed write still swaps in the merged list, so the session uses the defaults even
            // when devices.json wasn't updated.
            try { await _file.WriteAsync(path, merged); }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                /* non-persisted: the session still runs the seeded list */
            }
            _profiles.ReplaceAll(merged);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            /* no defaults for this host — plain editing still works */
        }
    }

    private async Task SaveAsync(IList<Profile> profiles, CancellationToken cancellationToken)
    {
        // Edits need an open project. Without one they fail here rather than change only the
        // in-memory list.
        if (_projects.Current is not { } project)
            throw new InvalidOperationException("No project is open — can't persist profiles.");
        if (_readFailed)
            throw new InvalidOperationException("devices.json could not be read — fix the file and reopen the project before editing profiles.");

        await _file.WriteAsync(DevicesFile.PathIn(project.FullPath), profiles, cancellationToken);
    }

    /// <summary>
    /// Unhooks from the project manager, which would otherwise keep this binder alive and calling
    /// Reload.
    /// </summary>
    public void Dispose() => _projects.Changed -= OnProjectChanged;
}

/// <summary>
/// Session-scoped memory of which profiles' setup-hint panels the user dismissed;
/// a fresh instance shows every hint again.
/// </summary>
public sealed class SetupHintDismissals
{
    /// <summary>
    /// Ordinal, so ids differing only in case are dismissed separately. Dismissing twice has no
    /// further effect.
    /// </summary>
    private readonly HashSet<string> _dismissed = new(StringComparer.Ordinal);

    public bool IsDismissed(string profileId) => _dismissed.Contains(profileId);

    public void Dismiss(string profileId) => _dismissed.Add(profileId);
}
