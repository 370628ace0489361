using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using BridaVan.Persistence;
using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Persists the <b>desired</b> trigger configuration as <c>triggers.json</c> in the project root: versioned JSON,
/// readable in a diff, written atomically and under a file lock, optionally with compare-and-set semantics
/// (<see cref="SaveAsync(System.Collections.Generic.IReadOnlyList{Trigger},string?,System.Threading.CancellationToken)"/>).
///
/// <para>It holds only what a user configures and may share with their team. What the engine <i>does</i> with it is
/// the machine's own, and lives in <see cref="TriggerStateStore"/>, the <b>project-local runtime</b> file.</para>
/// </summary>
public sealed class TriggerStore : IScopedStore
{
    /// <summary>The configuration file's name, in the project root.</summary>
    public const string FileName = "triggers.json";

    /// <summary>
    /// Read only by the one-time migration, and deleted once its triggers are written to the
    /// project file.
    /// </summary>
    private const string LegacyFileName = "schedules.json";

    /// <summary>The document version this build writes; a newer one is not loaded and not overwritten.</summary>
    internal const int CurrentVersion = 1;

    public const string ClockType = "clock";

    public const string EmailType = "email";

    public const string FilesType = "files";

    /// <summary>What <see cref="Revision"/> reports when the file does not exist: the revision of "no triggers", and
    /// what a <see cref="SaveAsync(System.Collections.Generic.IReadOnlyList{Trigger},string?,System.Threading.CancellationToken)"/>
    /// with that expectation compares against.</summary>
    public const string NoFileRevision = "none";

    /// <summary>How long a writer waits for the project's trigger lock to be free before giving the save up.</summary>
    private static readonly TimeSpan LockWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Together with LockWait this gives about 100 attempts at the lock before a save gives up.
    /// </summary>
    private static readonly TimeSpan LockRetryInterval = TimeSpan.FromMilliseconds(50);

    private readonly string projectRoot;

    public TriggerStore(string projectRoot)
    {
        this.projectRoot = projectRoot;
    }

    /// <inheritdoc cref="IScopedStore.Scope"/>
    public PersistenceScope Scope => PersistenceScope.SharedConfiguration;

    private string Path => System.IO.Path.Combine(this.projectRoot, FileName);

    /// <summary>The sidecar lock file concurrent saves serialize through; it lives in the project's
    /// <c>.bridavan/locks/</c> folder, apart from the configuration file.</summary>
    internal string LockPath => System.IO.Path.Combine(this.projectRoot, ".bridavan", "locks", "triggers.lock");

    public static string TypeOf(Trigger trigger) => TriggerWire.TypeOf(trigger);

    /// <summary>
    /// Reads the persisted configuration. A missing project file falls back to <c>schedules.json</c>, which only ever
    /// held clock triggers; what the fallback finds is written to the project file and the legacy file deleted.
    /// Broken JSON tries the same fallback; without one, the configuration is read-only and the file is not
    /// overwritten. A document a newer version of the app wrote is read-only as well, so an older build never
    /// overwrites it.
    /// </summary>
    public TriggerConfiguration Load()
    {
        // Sweeps before reading, so that temporary files from an interrupted write are cleared
        // whether or not the configuration file exists.
        this.SweepOrphanedTempFiles();
        if (!File.Exists(this.Path))
        {
            // Runs only while triggers.json is missing; once the migration has written it, later
            // loads take the normal path.
            List<Trigger>? migrated = this.Migrate();
            return migrated == null
                ? TriggerConfiguration.None
                : new(migrated, TriggerStoreState.Writable, null, Migrated: true);
        }

        TriggerWire.Envelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<TriggerWire.Envelope>(File.ReadAllText(this.Path), TriggerWire.JsonOptions);
        }
        catch (JsonException ex)
        {
            // Broken JSON still yields to a legacy file when one exists; the migrated triggers are
            // written over the broken file.
            List<Trigger>? migrated = this.Migrate();
            return migrated != null
                ? new TriggerConfiguration(migrated, TriggerStoreState.Writable, null, Migrated: true)
                : ReadOnly($"{FileName} could not be read as JSON ({ex.Message}). " +
                    $"Its triggers are not loaded and the file is not overwritten — fix it, or remove it to start fresh. " +
                    $"BridaVan Desktop reads it again when the project is opened, bridavan run --trigger at its next check.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or access failure deliberately skips the legacy fallback, since migrating
            // would overwrite a file that may be intact.
            return ReadOnly($"{FileName} could not be read ({ex.Message}). " +
                $"Its triggers are not loaded and will not be overwritten — fix the file's access and reopen the project.");
        }

        // A document of literal "null" counts as no triggers and stays writable.
        if (envelope == null)
        {
            return TriggerConfiguration.None;
        }

        if (envelope.Version > CurrentVersion)
        {
            return ReadOnly($"{FileName} was written by a newer version of the app (v{envelope.Version} > " +
                $"v{CurrentVersion}). Its triggers are not loaded and cannot be saved from this " +
                $"version — upgrade the app, or remove the file to start fresh.");
        }

        var live = new List<Trigger>();
        // A trigger that ToTrigger cannot map is dropped, and the next save writes the
        // configuration without it.
        live.AddRange((envelope.Triggers ?? []).Select(TriggerWire.ToTrigger).OfType<Trigger>());
        return new TriggerConfiguration(live.AsReadOnly(), TriggerStoreState.Writable, null, Migrated: false);
    }

    /// <summary>
    /// Persists <paramref name="triggers"/> without a revision check, writing only a different byte version (an
    /// unchanged configuration leaves the file's modification time alone).
    /// </summary>
    public Task SaveAsync(IReadOnlyList<Trigger> triggers, CancellationToken ct = default) => this.SaveAsync(triggers, null, ct);

    /// <summary>
    /// Persists <paramref name="triggers"/> under the project's save lock, writing only when the bytes differ from
    /// the file's. With <paramref name="expectedRevision"/> the write is a <b>compare-and-set</b>: it throws
    /// <see cref="TriggersChangedException"/> unless <see cref="Revision"/> is still
    /// <paramref name="expectedRevision"/>.
    /// </summary>
    public async Task SaveAsync(
        IReadOnlyList<Trigger> triggers,
        string? expectedRevision,
        CancellationToken ct = default)
    {
        string content = Serialize(triggers);
        // With no expected revision there is nothing to compare, so an unchanged configuration
        // returns before waiting for the lock.
        if (expectedRevision == null && this.SameAsOnDisk(content))
        {
            return;
        }

        // Creates the parent of the locks folder; the lock file's own folder is left for FileLock
        // to provide.
        ProjectRuntimeStorage.EnsureFolder(System.IO.Path.Combine(this.projectRoot, ".bridavan"));
        FileStream? held = await FileLock.AcquireAsync(this.LockPath, LockWait, LockRetryInterval, cancellationToken: ct)
            ?? throw new IOException($"Another BridaVan process is saving the triggers of {this.projectRoot} and still was after {(int)LockWait.TotalSeconds} s. Try again.");
        try
        {
            // Checked only while holding the lock, so no other writer can land between this
            // comparison and the write.
            if (expectedRevision != null && this.Revision() != expectedRevision)
            {
                throw new TriggersChangedException(this.projectRoot);
            }

            // Checked again under the lock because another process may have written these same
            // bytes meanwhile; a matching compare-and-set also ends here without writing.
            if (this.SameAsOnDisk(content))
            {
                return;
            }

            await AtomicFile.WriteAllTextAsync(this.Path, content, ct);
        }
        finally
        {
            // Disposing the stream releases the lock, so an exception from the check or the write
            // still frees it.
            held?.Dispose();
        }
    }

    /// <summary>The identity of the exact bytes the current configuration has on disk — <c>"none"</c> while the file does
    /// not exist (<see cref="NoFileRevision"/>), the lower-case SHA-256 of the file's content otherwise. Deliberately a
    /// <b>content</b> hash and not a save counter: a touch is no revision change.</summary>
    public string Revision()
    {
        if (!File.Exists(this.Path))
        {
            return NoFileRevision;
        }

        // Hashes bytes, not parsed JSON: a reformatted but equivalent file gets a new revision,
        // and a compare-and-set against the old one fails.
        return Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(this.Path)));
    }

    /// <summary>The file's <i>cheap</i> change marker — its last write time and byte count, or <c>null</c> while it
    /// does not exist or cannot be read — for a periodic re-read of the configuration. It is not what a save's
    /// compare-and-set compares; that is <see cref="Revision"/>.</summary>
    public string? Stamp()
    {
        try
        {
            FileInfo file = new(this.Path);
            // Invariant culture keeps the digits free of locale formatting, so the same file gives
            // the same stamp for any user.
            return file.Exists ? string.Create(CultureInfo.InvariantCulture, $"{file.LastWriteTimeUtc.Ticks}:{file.Length}") : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static TriggerConfiguration ReadOnly(string reason) => new([], TriggerStoreState.ReadOnly, reason, Migrated: false);

    internal static string Serialize(IReadOnlyList<Trigger> triggers) => JsonSerializer.Serialize(
        new TriggerWire.Envelope(CurrentVersion, triggers.Select(TriggerWire.ToDto).Select(TriggerWire.ConfigOf).ToList()),
        TriggerWire.JsonOptions);

    /// <summary>Whether the file on disk holds exactly <paramref name="content"/>. A file that cannot be read is
    /// written over.</summary>
    private bool SameAsOnDisk(string content)
    {
        try
        {
            // The comparison is ordinal and covers the whole text, so a change in whitespace alone
            // also counts as different.
            return File.Exists(this.Path) && string.Equals(File.ReadAllText(this.Path), content, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private List<Trigger>? Migrate()
    {
        List<Trigger>? legacy = this.ReadLegacy();
        if (legacy == null)
        {
            return null;
        }

        try
        {
            // Writing the new file before deleting the legacy one means a failure leaves the
            // legacy triggers in place for the next load.
            AtomicFile.WriteAllText(this.Path, Serialize(legacy));
            File.Delete(System.IO.Path.Combine(this.projectRoot, LegacyFileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or JsonException)
        {
            // A failed write or delete does not stop the legacy triggers from loading
        }

        return legacy;
    }

    private List<Trigger>? ReadLegacy()
    {
        string path = System.IO.Path.Combine(this.projectRoot, LegacyFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            List<TriggerWire.TriggerDto>? schedules = JsonSerializer.Deserialize<TriggerWire.LegacyEnvelope>(File.ReadAllText(path), TriggerWire.JsonOptions)?.Schedules;
            // Legacy entries become clock triggers only; an entry ToClockTrigger cannot map is
            // dropped.
            return schedules?.Select(TriggerWire.ToClockTrigger).OfType<Trigger>().ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable legacy file counts as absent, so Load falls through to no
            // configuration or to read-only.
            return null;
        }
    }

    /// <summary>Removes the temporary files an interrupted atomic write left behind (<c>.triggers.json.*.tmp</c> in the
    /// project root) on every read of the configuration, so they do not pile up.</summary>
    private void SweepOrphanedTempFiles()
    {
        try
        {
            foreach (string orphan in Directory.EnumerateFiles(this.projectRoot, ".triggers.json.*.tmp"))
            {
                // Only the hidden temp pattern of triggers.json is matched, so other files in the
                // project root are not touched.
                File.Delete(orphan);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The next load sweeps again; nothing here blocks reading the configuration
        }
    }
}
