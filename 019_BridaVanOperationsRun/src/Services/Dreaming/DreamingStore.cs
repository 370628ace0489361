using System.IO;
using System.Linq;
using System.Text.Json;
using BridaVan.Operations.Run.Engine.Dreaming;
using BridaVan.Shared.IO;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// The Dreaming store (<c>dreaming.json</c>) in the open project: the reviewable
/// proposal queue, advisories, staged decisions, watermarks, history,
/// observations and last-session. It loads the open project's state, commits
/// pass results and saves edits, and reloads when the project or the file changes.
/// </summary>
public sealed class DreamingStore : IDisposable
{
    private const string FileName = "dreaming.json";
    private const int CurrentVersion = 1;

    private sealed record Loaded(
        Project? Project,
        DreamModel Model,
        FileStamp? Stamp);

    private sealed record FileStamp(DateTime LastWriteUtc, long Length)
    {
        public static FileStamp? Of(string path)
        {
            var info = new FileInfo(path);
            // A missing file stamps as null, so "absent" and "present" always compare unequal.
            return info.Exists ? new FileStamp(info.LastWriteTimeUtc, info.Length) : null;
        }
    }

    /// <summary>The open project's Dreaming state, read from disk on demand.</summary>
    private DreamModel Dream => _loaded.Model;

    // The open project's state lives behind one published reference. Consumers —
    // including project-switch observers handling Changed — may overlap a later
    // Reload, so every Changed payload must reflect the project it fires for:
    // publish the whole loaded snapshot in one step instead of mutating members
    // that another project's load could replace in between. _swapLock keeps the
    // owner check and the swap atomic against a concurrent Reload.
    private volatile Loaded _loaded = new(null, new DreamModel(), null);
    private readonly Lock _swapLock = new();

    // The one read, verified with back-off: a project may replace dreaming.json in
    // the instant this store re-reads it while its Changed subscribers are already
    // polling the fresh project — a momentarily sharing-locked file would otherwise
    // be mistaken for a fresh install and overwritten on the next save. A corrupt
    // store still surfaces as a fresh install (a corrupt store must keep the app
    // usable); tests swap this delegate for deterministic lock injection.
    internal Func<string, string> ReadFile { get; set; } = ReadWithRetry;

    public DreamingStore(ProjectManager projects)
    {
        _projects = projects;
        // Subscribed before the first Reload so a project change during construction still
        // triggers a reload.
        _projects.Changed += OnProjectChanged;
        Reload();
    }

    public event Action? Changed;

    public Dictionary<string, string> Watermarks => Dream.Watermarks;

    public List<DreamProposal> Pending => Dream.Pending;

    public List<DreamAdvisory> PendingAdvisories => Dream.PendingAdvisories;

    /// <summary>
    /// The batch staging area, keyed by proposal/advisory id. Keys whose id is no
    /// longer pending are pruned when the store is loaded.
    /// </summary>
    public Dictionary<string, bool> StagedDecisions => Dream.StagedDecisions;

    /// <summary>
    /// Tentative watermarks proposed by a pass, kept apart from the committed
    /// <see cref="Watermarks"/>.
    /// </summary>
    public Dictionary<string, string> PendingWatermarks => Dream.PendingWatermarks;

    /// <summary>The Dreamer's meaningful-change log.</summary>
    public List<DreamEditHistoryEntry> History => Dream.History;

    /// <summary>The Dreamer's observation records, keyed by resolution.</summary>
    public Dictionary<string, List<Observation>> Observations => Dream.Observations;

    public DreamSessionSummary? LastSession
    {
        get => Dream.LastSession;
        set => Dream.LastSession = value;
    }

    public int SessionCount
    {
        get => Dream.SessionCount;
        set => Dream.SessionCount = value;
    }

    /// <summary>The activation floor stored for this project.</summary>
    public string? ActivationFloor
    {
        get => Dream.ActivationFloor;
        set => Dream.ActivationFloor = value;
    }

    /// <summary>
    /// Whether the loaded state is the open project's — false while a switch is
    /// pending. Consumers must check this before committing edits; doing so also
    /// keeps the pre-switch project's view alive (late UI reads) without letting
    /// its writes re-point the store after the store has moved on.
    /// </summary>
    public bool IsLoadedForOpenProject
        => _projects.Current is { } project && ReferenceEquals(project, _loaded.Project);

    /// <summary>True when state edits will land on the current project's dreaming.json.</summary>
    public bool CanPersist => IsLoadedForOpenProject;

    private readonly ProjectManager _projects;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    // The writable schema of dreaming.json — public property names (camel-cased)
    // are the on-disk contract.
    private sealed class DreamModel
    {
        public Dictionary<string, string> Watermarks { get; set; } = new(StringComparer.Ordinal);

        /// <summary>The review queue.</summary>
        public List<DreamProposal> Pending { get; set; } = [];

        public List<DreamAdvisory> PendingAdvisories { get; set; } = [];

        /// <summary>
        /// The batch staging area, keyed by proposal/advisory id.
        /// </summary>
        public Dictionary<string, bool> StagedDecisions { get; set; } = new(StringComparer.Ordinal);

        /// <summary>
        /// Tentative watermarks proposed by a pass.
        /// </summary>
        public Dictionary<string, string> PendingWatermarks { get; set; } = new(StringComparer.Ordinal);

        /// <summary>The Dreamer's meaningful-change log.</summary>
        public List<DreamEditHistoryEntry> History { get; set; } = [];

        /// <summary>
        /// The Dreamer's resolution-keyed observation records.
        /// </summary>
        public Dictionary<string, List<Observation>> Observations { get; set; } = new(StringComparer.Ordinal);

        public DreamSessionSummary? LastSession { get; set; }

        public int SessionCount { get; set; }

        public string? ActivationFloor { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Replaces collections missing from the file with empty ones and drops
        /// staged decisions whose id is no longer pending.
        /// </summary>
        public void Normalize()
        {
            // Deserialization sets a property to null when the JSON holds an explicit null,
            // overriding the initializer, so each collection is restored before use.
            Watermarks ??= new(StringComparer.Ordinal);
            Pending ??= [];
            PendingAdvisories ??= [];
            StagedDecisions ??= new(StringComparer.Ordinal);
            PendingWatermarks ??= new(StringComparer.Ordinal);
            History ??= [];
            Observations ??= new(StringComparer.Ordinal);

            // Ids from proposals and advisories share one namespace here; a staged key survives if
            // it matches either.
            var pending = Pending.Select(p => p.Id)
                .Concat(PendingAdvisories.Select(a => a.Id))
                .ToHashSet(StringComparer.Ordinal);
            // ToList copies the keys first because removing while enumerating the dictionary would
            // throw.
            foreach (var id in StagedDecisions.Keys.Where(id => !pending.Contains(id)).ToList())
            {
                StagedDecisions.Remove(id);
            }
        }
    }

    private const int RetryBackoff = 20; // ms × attempt
    private const int ReadAttempts = 8;

    /// <summary>
    /// Saves the open project's Dreaming state through an atomic replace, so
    /// observers re-reading on Changed never parse a torn file. Throws when no
    /// project is open, or when a project switch landed between the state edit
    /// and this save — the pre-switch state must never overwrite the new
    /// project's file.
    /// </summary>
    public async Task SaveAsync(CancellationToken cancellationToken = new())
    {
        var project = _projects.Current
            ?? throw new InvalidOperationException("No project is open — can't persist the Dreaming store.");
        // Reading _loaded once means a concurrent swap can't make the ownership check pass on one
        // snapshot and the write use another.
        var loaded = _loaded; // one snapshot: the check and the write must agree
        if (!ReferenceEquals(project, loaded.Project))
        {
            throw new InvalidOperationException(
                "The Dreaming store still holds the previous project's state — " +
                "saving it would overwrite this project's dreaming.json.");
        }

        var path = Path.Combine(project.FullPath, FileName);
        await WriteAsync(path, loaded.Model, cancellationToken).ConfigureAwait(false);
        // Restamp runs after the write completes so the recorded time and length match the bytes
        // now on disk.
        Restamp(loaded, path);
        Changed?.Invoke();
    }

    /// <summary>
    /// Records the bytes this store just wrote (under the lock, ref-checked) so
    /// the originating app's reload pass sees no change to itself — without it
    /// every commit would trigger a second, harmless in content but noisy, reload.
    /// </summary>
    private void Restamp(Loaded written, string path)
    {
        using var _ = _swapLock.EnterScope();
        // A Reload that published a newer snapshot since the write wins; restamping it would pair
        // the new state with this write's stamp.
        if (ReferenceEquals(_loaded, written))
        {
            // The with-expression publishes a new record instead of mutating the shared one,
            // keeping each published snapshot immutable.
            _loaded = written with { Stamp = FileStamp.Of(path) };
        }
    }

    /// <summary>
    /// Commits a pass's outcomes to a project's store — the open one through
    /// its loaded model, so readers on Changed poll a single coherent snapshot,
    /// or, after a mid-pass switch, the project it analyzed, straight from disk
    /// (reloading the in-memory store if that project is open again).
    /// </summary>
    public async Task CommitPassAsync(
        string projectFullPath, DreamPassResults results,
        CancellationToken cancellationToken = new())
    {
        var path = Path.Combine(projectFullPath, FileName);
        var loaded = _loaded;
        // All three must hold: the loaded project is still current and it is the project the pass
        // analyzed. Otherwise the results go straight to that project's file on disk.
        if (loaded.Project is { } open
            && ReferenceEquals(open, _projects.Current)
            && string.Equals(open.FullPath, projectFullPath, StringComparison.Ordinal))
        {
            Merge(loaded.Model, results);
            await WriteAsync(path, loaded.Model, cancellationToken).ConfigureAwait(false);
            Restamp(loaded, path);
            Changed?.Invoke();
        }
        else
        {
            // Off-screen commit: reads the analyzed project's file fresh, so results are merged
            // onto whatever is on disk, not onto the open project's model.
            var model = LoadModel(path);
            Merge(model, results);
            await WriteAsync(path, model, cancellationToken).ConfigureAwait(false);
            if (_projects.Current is { } now
                && string.Equals(now.FullPath, projectFullPath, StringComparison.Ordinal))
            {
                // Forced because that project may be current again with a stale model that
                // predates this write.
                Reload(force: true);
            }
        }
    }

    private static void Merge(DreamModel model, DreamPassResults results)
    {
        foreach (var (resolution, fingerprint) in results.AnalyzedWatermarks)
        {
            // Later passes overwrite earlier values per resolution; committed watermarks are never
            // removed here.
            model.Watermarks[resolution] = fingerprint;
        }

        foreach (var (resolution, head) in results.ProposedWatermarks)
        {
            model.PendingWatermarks[resolution] = head;
        }

        foreach (var (key, observations) in results.Observations)
        {
            // Observations per key are replaced wholesale, not appended.
            model.Observations[key] = observations;
        }

        // Proposals and advisories are appended without de-duplication by id.
        model.Pending.AddRange(results.Proposals);
        model.PendingAdvisories.AddRange(results.Advisories);
        model.LastSession = results.Session;
        // Incremented on every commit, including commits to a project that is not open.
        model.SessionCount++;
    }

    private static async Task WriteAsync(
        string path, DreamModel model, CancellationToken cancellationToken)
    {
        // A model read from a newer build's file holds none of its data; writing it would discard it.
        if (model.Version > CurrentVersion)
        {
            throw new ProjectOperationException(
                "Dreaming's proposals of this project were saved by a newer BridaVan. Update BridaVan to save them.");
        }

        // Stamped on every write, so a file loaded with a lower version is saved back at the
        // current one.
        model.Version = CurrentVersion;
        var json = JsonSerializer.Serialize(model, JsonOptions);
        await AtomicFile.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
    }

    private void OnProjectChanged()
    {
        var loaded = _loaded;
        // A different project (or none) is open, so the snapshot is stale regardless of file
        // stamps.
        if (!ReferenceEquals(_projects.Current, loaded.Project))
        {
            Reload();
            return;
        }

        // Same project, but dreaming.json changed on disk since it was loaded or
        // last written by this store: reload it. A genuine own-save echo is safe
        // to reload anyway: the model reads back value-identical.
        if (loaded.Project is { } project
            && FileStamp.Of(Path.Combine(project.FullPath, FileName)) != loaded.Stamp)
        {
            Reload(force: true);
        }
    }

    // No open project loads an empty model; a store that can't be read keeps
    // the previous in-memory state.
    //
    // Publish order: the file is read before the swap lock, but the model's
    // project must still be current when the snapshot is published — a reader
    // holding two snapshots across a mid-parse switch must never see the new
    // project paired with the old project's state. A superseded load (the open
    // project changed while parsing) discards its model: the superseding
    // Reload owns the publish.
    private void Reload(bool force = false)
    {
        var expected = _projects.Current;
        var path = expected is null ? null : Path.Combine(expected.FullPath, FileName);
        // The stamp is taken before the read, so a write that lands during the parse leaves a
        // stale stamp and the next project change reloads again instead of missing it.
        var stamp = path is null ? null : FileStamp.Of(path);
        DreamModel model;
        try
        {
            model = path is null ? new DreamModel() : LoadModel(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return; // keep the previous in-memory state rather than wipe it
        }

        {
            using var _ = _swapLock.EnterScope();
            // Re-checked under the lock because the parse above ran unlocked; a switch during it
            // means a later Reload is publishing, and this model belongs to the wrong project.
            if (!ReferenceEquals(expected, _projects.Current))
            {
                return;
            }

            // A non-forced reload for the already-loaded project is skipped, so the in-memory
            // model, which may hold unsaved edits, is not replaced by the disk copy.
            if (!force && expected is not null && ReferenceEquals(expected, _loaded.Project))
            {
                return; // dreaming.json echo: the state is already current in memory
            }

            _loaded = new Loaded(expected, model, stamp);
        }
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
            return new DreamModel();
        }

        try
        {
            var loaded = JsonSerializer.Deserialize<DreamModel>(json, JsonOptions);
            if (loaded is not null && loaded.Version <= CurrentVersion)
            {
                loaded.Normalize();
                return loaded;
            }

            // A file written by a newer schema version is not parsed into this model; it loads as
            // empty but keeps that version, so WriteAsync refuses to write it back over the file.
            if (loaded is not null)
            {
                return new DreamModel { Version = loaded.Version };
            }
        }
        catch (JsonException)
        {
            // Corrupt store: start fresh rather than block the app from loading.
        }

        return new DreamModel();
    }

    // Reads with a read-shared/write-shared mode and a brief bounded retry:
    // the file may be held open for writing or be mid-replace for a moment.
    // A missing file or directory is not retried.
    private static string ReadWithRetry(string path)
    {
        // The loop has no exit condition; it ends by returning the text or by the exception filter
        // declining once attempt reaches ReadAttempts.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                // FileShare.Delete lets a concurrent atomic replace rename over the file while
                // this handle is still open.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var streamReader = new StreamReader(stream);
                return streamReader.ReadToEnd();
            }
            catch (Exception ex) when (attempt < ReadAttempts &&
                (ex is IOException and not FileNotFoundException and not DirectoryNotFoundException or
                UnauthorizedAccessException))
            {
                // The back-off grows linearly: with 20 ms and 8 attempts the waits are 20, 40,
                // ..., 140 ms, about 560 ms in total before the eighth failure propagates.
                Thread.Sleep(RetryBackoff * attempt);
            }
        }
    }

    /// <summary>
    /// Unsubscribing detaches the store from ProjectManager, which would otherwise keep it
    /// reachable and keep invoking it.
    /// </summary>
    public void Dispose() => _projects.Changed -= OnProjectChanged;
}
