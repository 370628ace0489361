using System.Text.Json;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Persistence;
using BridaVan.Projects;
using BridaVan.Projects.Ports;
using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Dreaming's mutable cross-session model — the per-session watermarks, the live pass's checkpoint
/// marks, the raw observations the hands recorded, the proposal inbox, and the edit history.
/// It lives in the project's `.bridavan/` folder. It holds no connection: it reads and rewrites the
/// JSON file each time, so every change is on disk the moment the call returns.
/// </summary>
public sealed class DreamingStore : IDisposable
{
    private const string FileName = "dreaming.json";
    private const string LocksFolder = "locks";
    private const string StoreLockName = "dreaming.lock";
    private const string PassLockName = "dreaming-pass.lock";
    private const int CurrentVersion = 1;
    private static readonly TimeSpan StoreLockWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often a waiter probes the store lock. A lock file cannot signal release, so a waiter polls.
    /// </summary>
    private static readonly TimeSpan StoreLockRetryInterval = TimeSpan.FromMilliseconds(50);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// One project's model, its identity keyed by INSTANCE: <see cref="Project"/> is the
    /// <c>BridaVan.TestCenter.Domain.Project</c> object it was read for (reference equality
    /// applies), <see cref="Model"/> the parsed model, and <see cref="Stamp"/> the file that
    /// model was read from — or <c>null</c> when none existed.
    /// </summary>
    private sealed record Loaded(Project? Project, DreamModel Model, FileStamp? Stamp);

    /// <summary>Identifies the file content a model was read from.</summary>
    /// <param name="LastWriteUtc">The file's last-write time.</param>
    /// <param name="Length">The file's length in bytes.</param>
    private sealed record FileStamp(DateTime LastWriteUtc, long Length)
    {
        /// <summary>The stamp of the file at <paramref name="path"/>; <c>null</c> when it does not exist.</summary>
        public static FileStamp? Of(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? new FileStamp(info.LastWriteTimeUtc, info.Length) : null;
        }
    }

    private DreamModel Dream => _loaded.Model;

    private readonly ICurrentProject _projects;

    /// <summary>
    /// The stamp of the last file this store wrote — so the store's own write is not mistaken
    /// for a foreign edit to refuse.
    /// </summary>
    private volatile FileStamp? _lastWritten;

    /// <summary>
    /// The file-backed model itself. <see cref="Reload"/> replaces it wholesale under
    /// the swap lock, and callers capture the reference once so <see cref="SaveAsync"/> is never
    /// compared against a newer project's model.
    /// </summary>
    private volatile Loaded _loaded = new(null, new DreamModel(), null);

    private readonly System.Threading.Lock _swapLock = new();

    private const int RetryBackoff = 20;

    /// <summary>Attempts to move the legacy file from the project root into `.bridavan/`.</summary>
    private const int LegacyMoveAttempts = 5;

    /// <summary>Attempts a model read makes before it gives up.</summary>
    private const int ReadAttempts = 8;

    /// <summary>
    /// Serializes every on-disk-model transition — read, modify, write — within this process. It is NOT a
    /// cross-process guarantee: two BridaVan invocations against one project each hold their own store.
    /// </summary>
    private readonly SemaphoreSlim _modelGate = new(1, 1);

    /// <summary>
    /// Reads the model file's text; defaults to <see cref="ReadWithRetry"/>.
    /// </summary>
    internal Func<string, string> ReadFile { get; set; } = ReadWithRetry;

    /// <summary>
    /// Reports change to subscribers after the store model changes.
    /// </summary>
    public event Action? Changed;

    /// <remarks>
    /// Takes the service rather than the bare project: the store follows the selection for its whole
    /// lifetime. <see cref="Dispose"/> ends the subscription.
    /// </remarks>
    public DreamingStore(ICurrentProject projects)
    {
        _projects = projects;
        _projects.Changed += OnProjectChanged;
        // Open the selected project right away.
        Reload(force: false);
    }

    /// <summary>
    /// The store's presentation model — the file-backed <see cref="DreamModel"/>'s collections,
    /// exposed member-for-member.
    /// </summary>
    public Dictionary<string, string> Watermarks => Dream.Watermarks;

    public List<DreamProposal> Pending => Dream.Pending;

    public List<DreamAdvisory> PendingAdvisories => Dream.PendingAdvisories;

    public Dictionary<string, bool> StagedDecisions => Dream.StagedDecisions;

    public Dictionary<string, string> PendingWatermarks => Dream.PendingWatermarks;

    public List<DreamEditHistoryEntry> History => Dream.History;

    public Dictionary<string, List<Observation>> Observations => Dream.Observations;

    /// <summary>
    /// The most recent session's presentation, read and written back through the same model
    /// the file round-trips.
    /// </summary>
    public DreamSessionSummary? LastSession
    {
        get => Dream.LastSession;
        set => Dream.LastSession = value;
    }

    /// <summary>
    /// How many sessions the store has recorded.
    /// </summary>
    public int SessionCount
    {
        get => Dream.SessionCount;
        set => Dream.SessionCount = value;
    }

    /// <summary>
    /// The observed-at floor the last trim used.
    /// </summary>
    public string? ActivationFloor
    {
        get => Dream.ActivationFloor;
        set => Dream.ActivationFloor = value;
    }

    /// <summary>
    /// Whether this instance's model is the one loaded for the open project.
    /// </summary>
    public bool IsLoadedForOpenProject
    {
        get
        {
            Project? current = _projects.Current;
            return current is not null && ReferenceEquals(current, _loaded.Project);
        }
    }

    public bool CanPersist => IsLoadedForOpenProject;

    /// <summary>
    /// Persists the model of the open project under the store lock.
    /// </summary>
    /// <remarks>
    /// Refuses when the file changed since it was read by anything other than this store; the
    /// model is reloaded from disk first so the current state shows.
    /// </remarks>
    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        Project? project = _projects.Current;
        if (project is null)
        {
            throw new InvalidOperationException("No project is open — can't persist the Dreaming store.");
        }

        string path = PathIn(project.FullPath);
        using (await LockAsync(project.FullPath, cancellationToken).ConfigureAwait(false))
        {
            // The loaded model may still belong to the previous project; writing it would
            // overwrite this project's file with another project's state.
            Loaded loaded = _loaded;
            if (!ReferenceEquals(project, loaded.Project))
            {
                throw new InvalidOperationException(
                    "The Dreaming store still holds the previous project's state — saving it would overwrite this project's dreaming.json.");
            }

            FileStamp? onDisk = FileStamp.Of(path);
            // The stamp compares last-write time and length by value. A file matching neither the
            // stamp the model was read with nor the stamp of this store's own last write was
            // written by someone else. Both are null when no file exists, so a missing file counts
            // as unchanged.
            bool changedUnderMe = onDisk != loaded.Stamp && onDisk != _lastWritten;
            if (changedUnderMe)
            {
                // Another process wrote the file: show its content and refuse the stale write.
                Reload(force: true);
                throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead,
                    "Dreaming's proposals changed in another BridaVan process. They show as they are now; decide again.");
            }

            await WriteAsync(path, loaded.Model, cancellationToken).ConfigureAwait(false);
            // Restamp rather than keep the old stamp, so the next save sees the file it just wrote
            // as its own and does not refuse it.
            Restamp(loaded, path);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Re-stamps the model we just wrote, only while the very same model is still loaded: a
    /// refresh that won the race delivered a newer file, and stamping it would forget the
    /// foreign edit it carries.
    /// </summary>
    private void Restamp(Loaded written, string path)
    {
        using (_swapLock.EnterScope())
        {
            if (ReferenceEquals(_loaded, written))
            {
                // A record's with-expression builds a new Loaded, so a reader that captured the
                // old reference keeps a consistent triple of project, model and stamp.
                _loaded = written with { Stamp = FileStamp.Of(path) };
            }
        }
    }

    /// <summary>
    /// A pass's end commit — merges the pass results into the store and writes it, under the
    /// in-process gate and the store lock.
    /// </summary>
    /// <remarks>
    /// When the project is the open one and this model is its loaded one, the model is reloaded if the
    /// file moved, merged, written and <see cref="Changed"/> fires. Otherwise the file on disk is read,
    /// merged and written, and the loaded model is reloaded when the open project has the same path.
    /// </remarks>
    public async Task CommitPassAsync(string projectFullPath, DreamPassResults results, CancellationToken cancellationToken = default)
    {
        string path = PathIn(projectFullPath);
        // The in-process gate is taken before the file lock, and both are released in reverse
        // order in finally; held stays null when LockAsync throws, so only the gate is released.
        IDisposable model = await HoldAsync(cancellationToken).ConfigureAwait(false);
        IDisposable? held = null;
        try
        {
            held = await LockAsync(projectFullPath, cancellationToken).ConfigureAwait(false);
            // Under the file lock, a foreign write since the last read is pulled in first, so this
            // pass merges onto the current content instead of overwriting it.
            if (IsLiveFor(projectFullPath) && FileStamp.Of(path) != _loaded.Stamp)
            {
                Reload(force: true);
            }

            // Captured once after any reload, so the merge, write and restamp all act on the same
            // model even if a project switch swaps _loaded meanwhile.
            Loaded loaded = _loaded;
            // Checked again because the reload above may have found a different open project,
            // which sends the commit down the disk-only branch.
            if (IsLiveFor(projectFullPath))
            {
                Merge(loaded.Model, results);
                await WriteAsync(path, loaded.Model, cancellationToken).ConfigureAwait(false);
                Restamp(loaded, path);
                Changed?.Invoke();
            }
            else
            {
                // Foreign (or none-open) project: the disk file is the truth — merge onto THAT and
                // write it; refresh the loaded model when the open project has this path.
                DreamModel fresh = LoadModel(path);
                Merge(fresh, results);
                await WriteAsync(path, fresh, cancellationToken).ConfigureAwait(false);
                // Ordinal comparison matches IsLiveFor; a path differing only in case counts as
                // another project here.
                if (_projects.Current is { } open && string.Equals(open.FullPath, projectFullPath, StringComparison.Ordinal))
                {
                    Reload(force: true);
                }
            }
        }
        finally
        {
            held?.Dispose();
            model.Dispose();
        }
    }

    private bool IsLiveFor(string projectFullPath)
    {
        Project? project = _loaded.Project;
        return project is not null && ReferenceEquals(project, _projects.Current) && string.Equals(project.FullPath, projectFullPath, StringComparison.Ordinal);
    }

    /// <summary>
    /// The store's file in the project's `.bridavan/` folder. A file left at the project root by older
    /// versions is moved there, with a few retries; while the move keeps failing, the legacy file
    /// stays the store.
    /// </summary>
    public static string PathIn(string projectFullPath)
    {
        string folder = Path.Combine(projectFullPath, ".bridavan");
        string inFolder = Path.Combine(folder, FileName);
        string legacy = Path.Combine(projectFullPath, FileName);
        for (int attempt = 1; attempt <= LegacyMoveAttempts; attempt++)
        {
            // Nothing to move when the new file already exists or there is no legacy file; an
            // existing new file always wins over a leftover legacy one.
            if (File.Exists(inFolder) || !File.Exists(legacy))
            {
                return inFolder;
            }

            try
            {
                ProjectRuntimeStorage.EnsureFolder(folder);
                File.Move(legacy, inFolder);
                return inFolder;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Linear backoff: 20, 40, 60, 80, 100 ms over the five attempts, about 300 ms at
                // most before giving up.
                Thread.Sleep(RetryBackoff * attempt);
            }
        }

        // Budget out: prefer the new home when it appeared meanwhile, else the legacy file still IS
        // the store until a later move wins.
        return !File.Exists(inFolder) && File.Exists(legacy) ? legacy : inFolder;
    }

    /// <summary>
    /// The per-file save lock, taken only by the writers (SaveAsync / CommitPassAsync), inside
    /// `.bridavan/locks/`.
    /// </summary>
    public static string StoreLockPathIn(string projectFullPath) =>
        Path.Combine(projectFullPath, ".bridavan", LocksFolder, StoreLockName);

    /// <summary>
    /// The pass lock's path. Not used by the store itself.
    /// </summary>
    public static string PassLockPathIn(string projectFullPath) =>
        Path.Combine(projectFullPath, ".bridavan", LocksFolder, PassLockName);

    /// <summary>
    /// Acquires the store's per-file lock, after creating the `.bridavan/` folder so a writer
    /// does not fail merely because its folder is not there yet.
    /// </summary>
    private static async Task<IDisposable> LockAsync(string projectFullPath, CancellationToken cancellationToken)
    {
        ProjectRuntimeStorage.EnsureFolder(Path.Combine(projectFullPath, ".bridavan"));
        // Waits up to five seconds, probing every 50 ms; a null result means the lock stayed held
        // by someone else, and the message's "5 s" must follow StoreLockWait.
        return await FileLock.AcquireAsync(StoreLockPathIn(projectFullPath), StoreLockWait, StoreLockRetryInterval, cancellationToken: cancellationToken).ConfigureAwait(false)
            ?? throw new ProjectOperationException(
                "Another BridaVan process is saving Dreaming's proposals of this project and still was after 5 s. Try again.");
    }

    private static void Merge(DreamModel model, DreamPassResults results)
    {
        foreach (var (source, mark) in results.AnalyzedWatermarks)
        {
            model.Watermarks[source] = mark;
        }

        foreach (var (source, mark) in results.ProposedWatermarks)
        {
            model.PendingWatermarks[source] = mark;
        }

        foreach (var (source, observations) in results.Observations)
        {
            // Every observation this pass computed replaces that source's list.
            model.Observations[source] = observations;
        }

        model.Pending.AddRange(results.Proposals);
        model.PendingAdvisories.AddRange(results.Advisories);

        model.LastSession = results.Session;
        // Every merge counts as one session, including a merge onto a foreign project's file.
        model.SessionCount++;
    }

    private async Task WriteAsync(string path, DreamModel model, CancellationToken cancellationToken)
    {
        // A model read from a newer build's file holds none of its data; writing it would discard it.
        if (model.Version > CurrentVersion)
        {
            throw new ProjectOperationException(
                "Dreaming's proposals of this project were saved by a newer BridaVan. Update BridaVan to save them.");
        }

        // Stamped with the current version on every write, so a file read with an older version is
        // upgraded on its next save.
        model.Version = CurrentVersion;
        await AtomicFile.WriteAllTextAsync(path, JsonSerializer.Serialize(model, JsonOptions), cancellationToken).ConfigureAwait(false);
        // Recorded right after the write so SaveAsync can tell this store's own write from a
        // foreign one; it is volatile because saves and commits may run on different threads.
        _lastWritten = FileStamp.Of(path);
    }

    private void OnProjectChanged()
    {
        // A different project object means a new open; the unforced reload is still dropped if the
        // selection changes again before it publishes.
        if (!ReferenceEquals(_projects.Current, _loaded.Project))
        {
            Reload(force: false);
            return;
        }

        // Same project object: reload only when the file actually moved.
        RefreshIfChanged();
    }

    /// <summary>
    /// Re-reads the file when its stamp no longer matches the one the loaded model was read from.
    /// </summary>
    public void RefreshIfChanged()
    {
        Loaded loaded = _loaded;
        // Only the path and stamp are compared; the open project is not consulted, so this
        // refreshes whichever project is loaded.
        if (loaded.Project is not null && FileStamp.Of(PathIn(loaded.Project.FullPath)) != loaded.Stamp)
        {
            Reload(force: true);
        }
    }

    /// <summary>
    /// This store's one intra-process gate — see <see cref="_modelGate"/>.
    /// </summary>
    public async Task<IDisposable> HoldAsync(CancellationToken cancellationToken = default)
    {
        await _modelGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The returned handle releases the gate once, however often it is disposed.
        return new Release(_modelGate);
    }

    /// <summary>
    /// Re-reads the open project's store and publishes it, then raises <see cref="Changed"/>.
    /// </summary>
    /// <remarks>
    /// Without <paramref name="force"/>, a model already loaded for the same project object is kept.
    /// </remarks>
    private void Reload(bool force = false)
    {
        Project? project = _projects.Current;
        string? path = project is null ? null : PathIn(project.FullPath);
        // The stamp is taken before the read, so a write landing between them gives an older stamp
        // and the next stamp check reloads again instead of missing it.
        FileStamp? stamp = path is null ? null : FileStamp.Of(path);

        // Disk I/O happens OUTSIDE the swap lock.
        DreamModel model;
        try
        {
            model = path is null ? new DreamModel() : LoadModel(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file leaves the previous model loaded and raises no Changed; the next
            // stamp check tries again.
            return;
        }

        using (_swapLock.EnterScope())
        {
            // A superseded open bows out: another thread may have opened something else meanwhile.
            if (!ReferenceEquals(project, _projects.Current))
            {
                return;
            }

            // An unforced reload for the project object already loaded keeps the in-memory model,
            // including unsaved edits.
            if (!force && project is not null && ReferenceEquals(project, _loaded.Project))
            {
                return;
            }

            _loaded = new Loaded(project, model, stamp);
        }

        // Raised outside the swap lock, so handlers may call back into the store without
        // deadlocking on it.
        Changed?.Invoke();
    }

    private DreamModel LoadModel(string path)
    {
        if (!File.Exists(path))
        {
            return new DreamModel();
        }

        string json;
        try
        {
            json = ReadFile(path);
        }
        catch (FileNotFoundException)
        {
            // Vanished between Exists and Open.
            return new DreamModel();
        }

        try
        {
            DreamModel? model = JsonSerializer.Deserialize<DreamModel>(json, JsonOptions);
            if (model is not null && model.Version <= CurrentVersion)
            {
                // Needed because JSON can set a collection to null, overriding the property
                // initializers.
                model.Normalize();
                return model;
            }

            // A file with a newer version than this build knows yields an empty model, not a
            // partial read of unknown fields. It keeps that version, so WriteAsync refuses to
            // write it back over the newer file.
            if (model is not null)
            {
                return new DreamModel { Version = model.Version };
            }
        }
        catch (JsonException)
        {
            // A corrupt file yields an empty model.
        }

        return new DreamModel();
    }

    /// <summary>
    /// Reads the file, retrying sharing violations and access errors with a growing backoff.
    /// </summary>
    private static string ReadWithRetry(string path)
    {
        // No exit condition here: the loop returns on success, and once attempt reaches
        // ReadAttempts the filter stops catching and the last exception propagates.
        for (int attempt = 1;; attempt++)
        {
            try
            {
                // Tolerant sharing: concurrent writers and replacers must not fail the read.
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using StreamReader reader = new(stream);
                return reader.ReadToEnd();
            }
            catch (Exception e) when (attempt < ReadAttempts && ((e is IOException && e is not FileNotFoundException and not DirectoryNotFoundException) || e is UnauthorizedAccessException))
            {
                // Backoff grows 20 ms per attempt: seven sleeps from 20 to 140 ms, 560 ms in all
                // before the eighth and last try.
                System.Threading.Thread.Sleep(RetryBackoff * attempt);
            }
        }
    }

    public void Dispose()
    {
        _projects.Changed -= OnProjectChanged;
        // Unsubscribing first stops project switches from reaching a store whose gate is already
        // disposed.
        _modelGate.Dispose();
    }

    private sealed class DreamModel
    {
        public int Version { get; set; }

        public Dictionary<string, string> Watermarks { get; set; } = new(StringComparer.Ordinal);

        public List<DreamProposal> Pending { get; set; } = [];

        /// <summary>
        /// The advisories persisted alongside the proposals.
        /// </summary>
        public List<DreamAdvisory> PendingAdvisories { get; set; } = [];

        public Dictionary<string, bool> StagedDecisions { get; set; } = new(StringComparer.Ordinal);

        public Dictionary<string, string> PendingWatermarks { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// The most recent session's presentation, persisted with the rest of this model.
        /// </summary>
        public DreamSessionSummary? LastSession { get; set; }

        /// <summary>
        /// How many sessions recorded into this store.
        /// </summary>
        public int SessionCount { get; set; }

        /// <summary>The observed-at floor the last trim used — persisted, so the next one starts there.</summary>
        public string? ActivationFloor { get; set; }

        public List<DreamEditHistoryEntry> History { get; set; } = [];

        public Dictionary<string, List<Observation>> Observations { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Establishes the invariants every reader leans on — the collections exist — ONCE, at load.
        /// A staged decision whose proposal or advisory is gone is dropped.
        /// </summary>
        public void Normalize()
        {
            Watermarks ??= new(StringComparer.Ordinal);
            Pending ??= [];
            PendingAdvisories ??= [];
            StagedDecisions ??= new(StringComparer.Ordinal);
            PendingWatermarks ??= new(StringComparer.Ordinal);
            History ??= [];
            Observations ??= new(StringComparer.Ordinal);

            // Proposal and advisory ids share one set, so a staged decision survives when either
            // kind still carries its id.
            HashSet<string> pending = Pending.Select(p => p.Id).Concat(PendingAdvisories.Select(a => a.Id)).ToHashSet(StringComparer.Ordinal);
            // ToList copies the keys first, because removing from a dictionary while enumerating
            // its keys throws.
            foreach (string id in StagedDecisions.Keys.Where(id => !pending.Contains(id)).ToList())
            {
                StagedDecisions.Remove(id);
            }
        }
    }

    /// <summary>Releases this store's intra-process model slot. Once.</summary>
    private sealed class Release(SemaphoreSlim gate) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                gate.Release();
            }
        }
    }
}
