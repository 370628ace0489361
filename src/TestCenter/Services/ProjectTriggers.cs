using BridaVan.Shared;

namespace BridaVan.TestCenter.Services;

/// <summary>Every trigger of the open project, with their run-once memories layered on.</summary>
public sealed class ProjectTriggers : IDisposable
{
    private readonly IProjectScope _projects;
    private readonly object _gate = new();

    /// <summary>Serialises saves: two interleaved ones would report the same revision, and the second would
    /// overwrite the first.</summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);

    private List<Trigger> _triggers = [];
    private string? _readRoot;

    // The stamp read at the last load or save, and each trigger's memory as it was then, keyed by id.
    private string? _readStamp;
    private Dictionary<string, string> _knownState = new(StringComparer.Ordinal);

    public ProjectTriggers(IProjectScope projects, TriggerLease lease)
    {
        _projects = projects;
        Lease = lease;
        _projects.Changed += Load;
        Load();
    }

    /// <summary>Who runs this project's triggers — this process, or the Run Process when it was handed
    /// over.</summary>
    public TriggerLease Lease { get; }

    /// <summary>The triggers, as read — the saved ones with their current memories applied.</summary>
    public IReadOnlyList<Trigger> Triggers
    {
        // Readers get a copy, so later Add or Remove calls cannot change a list already handed
        // out.
        get { lock (_gate) return [.. _triggers]; }
    }

    /// <summary>Whether the configuration could be read; when it couldn't, saves of it are refused.</summary>
    public TriggerStoreState State { get; private set; }

    /// <summary>Why saves are refused, in a sentence the screen can show.</summary>
    public string? ReadOnlyReason { get; private set; }

    /// <summary>Fires after each load and save, on the thread that did it.</summary>
    public event Action? Changed;

    /// <summary>Which types of enabled trigger of one kind point at <paramref name="targetPath"/>.</summary>
    public (bool Clock, bool Email, bool File) ActiveTypesFor(string kind, string targetPath)
    {
        List<Trigger> types;
        lock (_gate)
            types = _triggers.Where(t => t.Enabled && t.Kind == kind
                && string.Equals(t.TargetPath, targetPath, StringComparison.OrdinalIgnoreCase)).ToList();

        // Example: one enabled ClockTrigger and one disabled FileWatchTrigger on the path give
        // (true, false, false).
        return (types.Any(t => t is ClockTrigger), types.Any(t => t is EmailTrigger), types.Any(t => t is FileWatchTrigger));
    }

    /// <summary>Stages a trigger for the next <see cref="SaveAsync"/>.</summary>
    public void Add(Trigger trigger) { lock (_gate) _triggers.Add(trigger); }

    /// <summary>Removes every trigger <paramref name="match"/> names; returns how many.</summary>
    public int RemoveAll(Predicate<Trigger> match) { lock (_gate) return _triggers.RemoveAll(match); }

    /// <summary>Stages <paramref name="next"/> in place of the trigger that was <paramref name="original"/> —
    /// which is how an existing trigger is edited, for the next <see cref="SaveAsync"/>. Keyed by identity,
    /// not by id: the editor holds the trigger it was handed, and an id edit is a different trigger.</summary>
    public bool TryReplace(Trigger original, Trigger next)
    {
        lock (_gate)
        {
            var index = _triggers.FindIndex(t => ReferenceEquals(t, original));
            // The trigger is matched by reference, so a copy equal in value but not the same
            // object returns false.
            if (index < 0) return false;

            _triggers[index] = next;
            return true;
        }
    }

    /// <summary>Records a trigger's outcome for the next <see cref="SaveStateAsync"/>.</summary>
    public void RecordOutcome(string id, string? outcome) => Update(id, trigger => trigger with { LastOutcome = outcome });

    /// <summary>Applies <paramref name="apply"/> to the trigger with this id in place, for the next save.</summary>
    public bool Update(string id, Func<Trigger, Trigger> apply)
    {
        lock (_gate)
        {
            var index = _triggers.FindIndex(t => string.Equals(t.Id, id, StringComparison.Ordinal));
            if (index < 0) return false;

            // The trigger is replaced rather than mutated, because records are immutable; readers
            // of an earlier snapshot keep the old trigger.
            _triggers[index] = apply(_triggers[index]);
            return true;
        }
    }

    /// <summary>Saves the memories only, without the edit route. It carries no revision, so it cannot
    /// conflict.</summary>
    public Task SaveStateAsync(CancellationToken ct = default) => SaveAsync(configuration: false, ct: ct);

    /// <summary>Saves the triggers: straight to disk when no save route is set, otherwise through the route,
    /// as the edit since they were last read.</summary>
    public async Task SaveAsync(CancellationToken ct = default)
    {
        if (Lease.SaveRoute is not { } route)
        {
            await SaveAsync(configuration: true, ct: ct);
            return;
        }

        // Fails early when no project is open.
        OpenProject();

        // Only what changed since it was read goes, as whole triggers.
        await route(EditSinceLastRead(), ct);

        // What was sent is no longer this window's edit, so read back what the holder keeps.
        Reload();
    }

    // The triggers this window changed since they were read.
    private TriggerEdit EditSinceLastRead()
    {
        List<Trigger> all;
        Dictionary<string, string> known;
        all = Snapshot(configuration: true);
        // _knownState is only ever replaced whole, never mutated, so holding the reference outside
        // the lock gives a consistent map.
        lock (_gate) known = _knownState;

        // A trigger counts as edited when its memory JSON differs from the one recorded at the
        // last read or save. A new id has no entry, so it always counts.
        var edited = all.Where(t => !string.Equals(known.GetValueOrDefault(t.Id), TriggerEdit.StateJson(t), StringComparison.Ordinal))
            .ToList();
        return TriggerEdit.Of(all, edited);
    }

    /// <summary>Applies an edit received from another window: its configuration replaces the triggers, each
    /// keeping the memory the edit carries for it or else the one held here, and the result is saved.</summary>
    public async Task ApplyEditAsync(TriggerEdit edit, CancellationToken ct = default)
    {
        // An edit made against a configuration that has since changed on disk is refused.
        if (edit.ExpectedRevision is { } expected && new TriggerStore(OpenProject()).Revision() != expected)
            throw new TriggersChangedException(OpenProject());

        var (statements, edited) = edit.Read();

        var now = DateTimeOffset.UtcNow;
        Dictionary<string, TriggerWire.TriggerStateDto> held;
        lock (_gate)
        {
            // Duplicate ids keep the last one's memory, which matches StateById and the load.
            held = _triggers.GroupBy(t => t.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => TriggerWire.StateOf(TriggerWire.ToDto(g.Last())), StringComparer.Ordinal);

            // Triggers that TriggerWire cannot turn back into a Trigger are dropped by OfType.
            _triggers = [.. statements.Select(dto => TriggerWire.ToTrigger(TriggerWire.WithState(dto, StateFor(dto.Id, edited, held), now)))
                .OfType<Trigger>()];
        }

        // On a revision clash the in-memory triggers already hold the refused edit, so they are
        // reloaded from disk before rethrowing.
        try { await SaveAsync(configuration: true, edit.ExpectedRevision, ct); }
        catch (TriggersChangedException) { Load(); throw; }   // raced with another editor — ours is stale too
    }

    /// <summary>The edit's memory when it supplies one; otherwise the one already held for that trigger.</summary>
    private static TriggerWire.TriggerStateDto? StateFor(string? id, IReadOnlyDictionary<string, TriggerWire.TriggerStateDto> edited,
        Dictionary<string, TriggerWire.TriggerStateDto> held)
    {
        if (id is null) return null;   // an id-less trigger has no memory
        var crossed = edited.GetValueOrDefault(id);
        // An empty memory from the edit counts as none, so the holder's own memory is kept rather
        // than wiped.
        return crossed is null || crossed.IsEmpty ? held.GetValueOrDefault(id) : crossed;
    }

    private async Task SaveAsync(bool configuration, string? expectedRevision = null, CancellationToken ct = default)
    {
        var projectRoot = OpenProject();
        await _saveGate.WaitAsync(ct);
        try
        {
            List<Trigger> triggers;
            // The folder is the one the held triggers were read from, not the one open now.
            lock (_gate) (triggers, projectRoot) = (Snapshot(configuration), _readRoot ?? OpenProject());

            // The memories are written whatever else happens.
            await new TriggerStateStore(projectRoot).SaveAsync(triggers, ct);

            var store = new TriggerStore(projectRoot);
            // The expected revision is passed only on the configuration path. SaveStateAsync sends
            // none, so it cannot conflict.
            if (configuration) await store.SaveAsync(triggers, expectedRevision, ct);

            // The stamp this window recognises as its own write — read after, so ITS write is not the one it
            // then reloads over.
            var stamp = configuration ? store.Stamp() : null;
            lock (_gate)
            {
                // Recording the memories as saved means the next EditSinceLastRead sends only
                // changes made after this save.
                _knownState = TriggerEdit.StateById(triggers);
                if (configuration) _readStamp = stamp;
            }
        }
        finally { _saveGate.Release(); }

        // Changed is raised after the save gate is released and only on success. A thrown save
        // fires nothing.
        Changed?.Invoke();
    }

    private List<Trigger> Snapshot(bool configuration)
    {
        lock (_gate)
        {
            // Writing the configuration below an unreadable file would save over what the user has there.
            // Only the configuration: the memories are not in that file.
            if (configuration && State == TriggerStoreState.ReadOnly)
                throw new InvalidOperationException(ReadOnlyReason);

            return [.. _triggers];
        }
    }

    /// <summary>Whether the configuration changed on disk since this copy of it was read, or could not be
    /// read at all.</summary>
    public bool ConfigurationChanged()
    {
        var stamp = Stamp();
        // A read-only configuration always counts as changed, so the caller re-reads instead of
        // trusting the copy.
        lock (_gate) return State == TriggerStoreState.ReadOnly || !string.Equals(stamp, _readStamp, StringComparison.Ordinal);
    }

    // The configuration's stamp, not the directory's.
    private string? Stamp()
    {
        var projectRoot = _projects.CurrentProjectPath;
        return projectRoot is null ? null : new TriggerStore(projectRoot).Stamp();
    }

    /// <summary>Re-reads the open project's configuration, passing the triggers held now as the ones
    /// observed.</summary>
    public void ReloadConfiguration()
    {
        List<Trigger> held;
        // The list is copied under the lock, and Read runs outside it because it does file I/O and
        // fires Changed.
        lock (_gate) held = [.. _triggers];
        Read(held);
    }

    private void Load() => Read(observed: null);

    /// <summary>Re-reads the open project's triggers and their memories.</summary>
    public void Reload() => Read(observed: null);

    private void Read(IReadOnlyList<Trigger>? observed)
    {
        // The configuration stamp BEFORE the read: a concurrent triggers.json write lands after this
        // observation, so the next ConfigurationChanged sees a changed stamp.
        var stamp = Stamp();
        var root = _projects.CurrentProjectPath;
        var (triggers, state, reason, migrated) =
            root is { } projectRoot ? new TriggerStore(projectRoot).Load() : TriggerConfiguration.None;

        // Without a project there are no memories to layer on.
        var read = _projects.CurrentProjectPath is { } memoryRoot ? new TriggerStateStore(memoryRoot).Apply(triggers, observed) : [];
        lock (_gate)
        {
            _triggers = [.. read];
            _readRoot = root;
            State = state;
            ReadOnlyReason = reason;
            _readStamp = stamp;
            _knownState = TriggerEdit.StateById(read);
        }

        // One save for a whole migrated project, not one per trigger — and after the locks release,
        // like all we fire.
        if (migrated && _projects.CurrentProjectPath is { } toMigrate) SaveMigratedState(toMigrate, read);

        Changed?.Invoke();
    }

    // Best-effort: a failed write of the migrated memories is ignored.
    private static void SaveMigratedState(string projectRoot, IReadOnlyList<Trigger> triggers)
    {
        // This is a synchronous save, because Read runs from the project Changed event and the
        // constructor.
        try { new TriggerStateStore(projectRoot).Save(triggers); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private string OpenProject() =>
        _projects.CurrentProjectPath ?? throw new InvalidOperationException("No project is open — can't persist triggers.");

    public void Dispose()
    {
        // This unhooks from the project scope so a disposed instance is not reloaded on the next
        // project change.
        _projects.Changed -= Load;
        _saveGate.Dispose();
    }
}
