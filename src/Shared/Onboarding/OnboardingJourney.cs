using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Shared.Onboarding;

/// <summary>
/// Owns the onboarding journey from read to write. One instance is shared by every component
/// of the journey UI, so the in-memory state lives here rather than in the UI. The UI reacts
/// to changes through <see cref="Changed"/>.
/// </summary>
public sealed class OnboardingJourney
{
    // Writes can arrive concurrently from several parts of the journey UI, and each one is a
    // read-modify-write of the whole record. Writes therefore take one semaphore and each
    // rebuilds the whole record from a single fresh read. Reads do not take the lock.
    private readonly BridaVan.Shared.Storage.VersionedStore<JourneyRecord>? _journey;
    private readonly BridaVan.Shared.Storage.VersionedStore<OnboardingProfile>? _profile;
    private readonly SemaphoreSlim _write;
    private const string JourneyKey = "onboarding_journey";

    private const int JourneyVersion = 1;

    // Enums are stored by their names.
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private const string ProfileKey = "onboarding_profile";
    private const int ProfileVersion = 1;

    /// <param name="storage">
    /// The storage the journey stores under. Null for an uninitialized workspace, where every
    /// operation below is a safe no-op and reads return the defaults.
    /// </param>
    public OnboardingJourney(BridaVan.Shared.Storage.ILocalStorage? storage)
    {
        _journey = storage is null
            ? null
            : new BridaVan.Shared.Storage.VersionedStore<JourneyRecord>(
                storage,
                JourneyKey,
                JourneyVersion,
                r => JsonSerializer.Serialize(r, Json),
                (json, version) => version == JourneyVersion ? ParseRecord(json) : null
            );

        _profile = storage is null
            ? null
            : new BridaVan.Shared.Storage.VersionedStore<OnboardingProfile>(
                storage,
                ProfileKey,
                ProfileVersion,
                p => JsonSerializer.Serialize(p, Json),
                (json, version) => version == ProfileVersion
                    ? JsonSerializer.Deserialize<OnboardingProfile>(json, Json)
                    : null
            );

        _write = new(1, 1);
    }

    /// <summary>
    /// Parses a stored journey record; a value that is not valid JSON for the record reads as
    /// no record at all.
    /// </summary>
    private static JourneyRecord? ParseRecord(string json)
    {
        // Malformed JSON comes back as null here, and ReadCoreAsync turns a null load into a
        // default record that counts as understood, so the next update writes over the malformed
        // value.
        try { return JsonSerializer.Deserialize<JourneyRecord>(json, Json); }
        catch (JsonException) { return null; }
    }

    public event Action? Changed;

    /// <summary>
    /// Whether the stored journey value could not be read because it was written at a version
    /// this code does not know. Once set, it stays set for the life of this instance and
    /// resets are skipped while the journey cannot be read.
    /// </summary>
    public bool StoredByNewerVersion { get; private set; }

    /// <summary>
    /// Whether the stored profile value could not be read because it was written at a version
    /// this code does not know. Once set, saving and clearing the profile are no-ops for the
    /// life of this instance.
    /// </summary>
    public bool ProfileStoredByNewerVersion { get; private set; }

    public async Task<bool> IsStartedAsync() => (await ReadAsync()).Started;

    /// <summary>
    /// <paramref name="demoProjectPath"/> is the project the journey's tour and tutorial will
    /// belong to, or null when there is none: <see cref="IsJourneyProjectAsync"/> then accepts
    /// every project.
    /// </summary>
    public Task StartAsync(string? demoProjectPath = null) => UpdateAsync(r => r with
    {
        Started = true,
        StartedAt = DateTimeOffset.Now,
        DemoProjectPath = demoProjectPath
    });

    /// <summary>
    /// The containment every journey surface consults: the project the journey operates on,
    /// or — when none is recorded — any project at all.
    /// </summary>
    public async Task<bool> IsJourneyProjectAsync(string? openProjectPath) =>
        IsJourneyProject((await ReadAsync()).DemoProjectPath, openProjectPath);

    /// <remarks>
    /// Pure. Project paths are directories and are compared by their normalized full form,
    /// case-sensitively on Linux only.
    /// </remarks>
    private static bool IsJourneyProject(string? demoProjectPath, string? openProjectPath) =>
        demoProjectPath is null
        || (openProjectPath is not null
            && string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(demoProjectPath)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(openProjectPath)),
                OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

    public async Task<DateTimeOffset?> GetStartedAtAsync() => (await ReadAsync()).StartedAt;

    public async Task<bool> ShouldShowGettingStartedAsync() =>
        !(await ReadAsync()).GettingStartedDismissed;

    public Task DismissGettingStartedAsync() => UpdateAsync(r => r with { GettingStartedDismissed = true });

    /// <summary>
    /// True once the journey has started and until the tour has been shown, for the project
    /// the journey operates on.
    /// </summary>
    public async Task<bool> ShouldShowTourAsync(string? openProjectPath = null)
    {
        JourneyRecord record = await ReadAsync();
        return record.Started
            && !record.TourSeen
            && IsJourneyProject(record.DemoProjectPath, openProjectPath);
    }

    /// <summary>
    /// Once marked seen the tour is not offered again for this journey.
    /// </summary>
    public Task MarkTourSeenAsync() => UpdateAsync(r => r with { TourSeen = true });

    /// <summary>The ids of the coach marks already seen, compared ordinally.</summary>
    public async Task<IReadOnlySet<string>> GetSeenCoachMarksAsync() =>
        new HashSet<string>((await ReadAsync()).SeenCoachMarks ?? [], StringComparer.Ordinal);

    /// <summary>Records a coach mark as seen; an id already recorded leaves the record as it is.</summary>
    public Task MarkCoachMarkSeenAsync(string id) => UpdateAsync(r =>
        r.SeenCoachMarks is not null && r.SeenCoachMarks.Contains(id, StringComparer.Ordinal)
            ? r
            : r with { SeenCoachMarks = [.. r.SeenCoachMarks ?? Array.Empty<string>(), id] });

    public async Task<bool> IsWidgetMinimizedAsync() => (await ReadAsync()).WidgetMinimized;

    public Task SetWidgetMinimizedAsync(bool minimized) =>
        UpdateAsync(r => r with { WidgetMinimized = minimized });

    public async Task<bool> IsGettingStartedCompletedAsync() =>
        (await ReadAsync()).GettingStartedCompleted;

    public Task MarkGettingStartedCompletedAsync() =>
        UpdateAsync(r => r with { GettingStartedCompleted = true });

    public async Task<bool> HasOpenedFirstTestAsync() => (await ReadAsync()).FirstTestOpened;

    public Task MarkFirstTestOpenedAsync() => UpdateAsync(r => r with { FirstTestOpened = true });

    public async Task<bool> HasViewedResultsAsync() => (await ReadAsync()).ResultsViewed;

    public Task MarkResultsViewedAsync() => UpdateAsync(r => r with { ResultsViewed = true });

    /// <summary>
    /// True once the journey has started, until the user dismisses the card.
    /// </summary>
    public async Task<bool> ShouldShowFirstPassCardAsync()
    {
        JourneyRecord record = await ReadAsync();
        return record.Started && !record.FirstPassCardDismissed;
    }

    public Task DismissFirstPassCardAsync() => UpdateAsync(r => r with { FirstPassCardDismissed = true });

    /// <summary>
    /// The user's named tests for the first-pass picker, deduplicated — or empty
    /// when none were assigned.
    /// </summary>
    public async Task<IReadOnlyList<TestTarget>> GetTestTargetsAsync()
    {
        List<TestTarget> distinct = [];
        // Distinct keeps the first occurrence of each target in stored order and uses TestTarget's
        // own equality. A fresh list is returned on every call.
        distinct.AddRange(((await ReadAsync()).TestTargets ?? []).Distinct());
        return distinct;
    }

    /// <summary>Stores a copy of the given targets.</summary>
    public Task SaveTestTargetsAsync(IReadOnlyList<TestTarget> targets) =>
        UpdateAsync(r => r with { TestTargets = targets.ToArray() });

    /// <summary>
    /// The saved questionnaire answers, or the unanswered profile when nothing is stored,
    /// the store cannot be read, or the stored value is from a newer version — the latter
    /// also sets <see cref="ProfileStoredByNewerVersion"/>.
    /// </summary>
    public async Task<OnboardingProfile> GetProfileAsync()
    {
        OnboardingProfile unanswered = new(null, null);
        if (_profile is null) return unanswered;

        try
        {
            // A null load means nothing is stored and reads as the unanswered profile.
            return await _profile.LoadAsync() is OnboardingProfile profile ? profile : unanswered;
        }
        catch (InvalidOperationException)
        {
            // The stored value is at a version this code does not know.
            ProfileStoredByNewerVersion = true;
            return unanswered;
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // A broken store reads as no profile at all, the same posture ReadAsync
            // takes.
            return unanswered;
        }
    }

    /// <remarks>
    /// The stored profile is read first; when it turns out to have been written by a newer
    /// version, the save is skipped (<see cref="ProfileStoredByNewerVersion"/>).
    /// </remarks>
    public async Task SaveProfileAsync(OnboardingProfile profile)
    {
        // Called only for its side effect: the read sets ProfileStoredByNewerVersion when the
        // stored value has an unknown version, and the check below depends on that.
        await GetProfileAsync();
        if (_profile is null || ProfileStoredByNewerVersion) return;
        await _profile.SaveAsync(profile);
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the stored questionnaire answers; afterwards <see cref="GetProfileAsync"/>
    /// returns the unanswered profile. Skipped when the stored profile was written by a newer
    /// version.
    /// </summary>
    public async Task ClearProfileAsync()
    {
        // Same pre-read as in SaveProfileAsync, so a profile from a newer version is never
        // removed.
        await GetProfileAsync();
        if (_profile is null || ProfileStoredByNewerVersion) return;
        await _profile.RemoveAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Wipes all saved facts: the journey record and the questionnaire answers both.
    /// </summary>
    public async Task ResetAsync()
    {
        if (_journey is null) return;
        // Read first, so a value written by a newer version is detected and left alone.
        if (!(await ReadCoreAsync()).understood && StoredByNewerVersion) return;
        // The lock covers only the save. The read above it runs unlocked, as reads always do.
        await _write.WaitAsync();
        try
        {
            // Every flag falls back to its default, Started included, so the user is treated as a
            // new user again. Only RestartedAt is set.
            await _journey.SaveAsync(new JourneyRecord(RestartedAt: DateTimeOffset.Now));
        }
        finally
        {
            _write.Release();
        }
        // The profile is cleared outside the journey lock and makes its own newer-version check,
        // so it can be skipped while the journey reset still goes through. Changed can fire twice:
        // once from ClearProfileAsync and once below.
        await ClearProfileAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Restarts the journey for the given demo project: the journey is marked started now,
    /// every step flag and the seen coach marks are cleared, and the demo project path is
    /// replaced. The saved test targets are carried across, and the questionnaire answers are
    /// left untouched.
    /// </summary>
    public async Task RestartForDemoAsync(string demoProjectPath)
    {
        if (_journey is null) return;
        // Read first, so a value written by a newer version is detected and left alone.
        (JourneyRecord current, bool understood) = await ReadCoreAsync();
        // Same posture as ResetAsync: only a value known to come from a newer version blocks the
        // restart.
        if (!understood && StoredByNewerVersion) return;
        DateTimeOffset now = DateTimeOffset.Now;
        await _write.WaitAsync();
        try
        {
            // SeenCoachMarks is left at its null default, which clears the seen marks. TestTargets
            // are taken from the read done before the lock, so a save of targets that lands
            // between that read and this write is lost.
            await _journey.SaveAsync(new JourneyRecord(
                Started: true,
                GettingStartedDismissed: false,
                FirstTestOpened: false,
                ResultsViewed: false,
                TourSeen: false,
                WidgetMinimized: false,
                GettingStartedCompleted: false,
                FirstPassCardDismissed: false,
                TestTargets: current.TestTargets,
                RestartedAt: now,
                StartedAt: now,
                DemoProjectPath: demoProjectPath
            ));
        }
        finally
        {
            _write.Release();
        }
        Changed?.Invoke();
    }

    /// <summary>When this journey was last restarted, or null while it never was.</summary>
    public async Task<DateTimeOffset?> GetRestartedAtAsync() => (await ReadAsync()).RestartedAt;

    private async Task<JourneyRecord> ReadAsync() => (await ReadCoreAsync()).record;

    /// <summary>
    /// An unreadable store reads as defaults rather than throwing, so the journey can always
    /// open; <c>understood</c> tells whether the record came from a successful read.
    /// </summary>
    private async Task<(JourneyRecord record, bool understood)> ReadCoreAsync()
    {
        // With no storage, the record is never understood, so every update becomes a no-op.
        if (_journey is null) return (new JourneyRecord(), false);
        try
        {
            // A missing value reads as a default record but still counts as understood, so updates
            // may write over it.
            return (await _journey.LoadAsync() ?? new JourneyRecord(), true);
        }
        catch (InvalidOperationException)
        {
            // The stored value is at a version this code does not know.
            StoredByNewerVersion = true;
            return (new JourneyRecord(), false);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            return (new JourneyRecord(), false);
        }
    }

    /// <summary>
    /// Read-modify-write under the journey lock, fresh read inside it: mutators run
    /// concurrently, and a stale read would write back a record missing a fact another
    /// writer had just saved.
    /// </summary>
    /// <remarks>
    /// A failure propagates to the caller with <see cref="Changed"/> skipped.
    /// </remarks>
    private async Task UpdateAsync(Func<JourneyRecord, JourneyRecord> change)
    {
        if (_journey is null) return;
        await _write.WaitAsync();
        try
        {
            // An unreadable store reads as defaults; saving against those would overwrite
            // the stored facts, so only a verified read is written back.
            (JourneyRecord current, bool understood) = await ReadCoreAsync();
            // Returning here, inside the try, also skips the Changed raise below, so listeners
            // hear only about writes that happened.
            if (!understood) return;
            JourneyRecord updated = change(current);
            // Record equality compares the list members by reference, so this skips the write only
            // when change hands back the same list instances, as MarkCoachMarkSeenAsync does by
            // returning r itself for a known id.
            if (updated == current) return; // Skip the disk write when nothing changed.
            await _journey.SaveAsync(updated);
        }
        finally
        {
            _write.Release();
        }
        Changed?.Invoke();
    }
}
