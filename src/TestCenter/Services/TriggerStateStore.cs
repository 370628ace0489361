using System.Text.Json;
using BridaVan.Persistence;
using BridaVan.Shared.IO;
using BridaVan.Shared.Storage;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Persists every trigger's runtime state under the project's <b>hidden runtime directory</b>: local and plain JSON,
/// so that what the engine already derived is remembered across restarts.
///
/// Scope is <see cref="PersistenceScope.ProjectLocal"/>: the derived state describes <i>this machine</i>, so a team
/// cannot share it. The project's <see cref="TriggerStore">desired configuration</see> is the
/// <see cref="PersistenceScope.SharedConfiguration">shared half</see>; the two are kept in separate files.
/// </summary>
public sealed class TriggerStateStore : IScopedStore
{
    /// <summary>The state file's name, inside the project's hidden runtime directory.</summary>
    public const string FileName = "trigger-state.json";

    /// <summary>
    /// Version stamped into every envelope this store writes; Load treats a file with a higher
    /// version as empty, so an older build never reads state it cannot interpret.
    /// </summary>
    private const int CurrentVersion = 1;
    private readonly string projectRoot;

    public TriggerStateStore(string projectRoot)
    {
        this.projectRoot = projectRoot;
    }

    /// <inheritdoc cref="IScopedStore.Scope"/>
    public PersistenceScope Scope => PersistenceScope.ProjectLocal;

    private string Folder => ProjectLocalLocation.Of(this.projectRoot);

    private string Path => System.IO.Path.Combine(this.Folder, FileName);

    /// <summary>The configured triggers, each with the state published for it in <paramref name="observed"/> or,
    /// failing that, the one the file remembers for its id. A trigger with neither starts without a state, at
    /// 'now'.</summary>
    /// <param name="observed">The triggers as the engine last published them; their states win over the file's.</param>
    public IReadOnlyList<Trigger> Apply(IReadOnlyList<Trigger> configured, IReadOnlyList<Trigger>? observed = null)
    {
        Dictionary<string, TriggerWire.TriggerStateDto> onDisk = this.Load();
        // Several observed triggers sharing an id collapse to one entry, and the last one listed
        // wins; a null id is keyed as the empty string.
        Dictionary<string, TriggerWire.TriggerStateDto> inMemory = (observed ?? [])
            .Select(TriggerWire.ToDto)
            .GroupBy(d => d.Id ?? "", StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => TriggerWire.StateOf(g.Last()), StringComparer.Ordinal);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var result = new List<Trigger>();
        // Keeps the order of the configured list; a DTO that ToTrigger maps to null is dropped by
        // OfType, so the result can be shorter than the input.
        result.AddRange(configured.Select(TriggerWire.ToDto).Select(dto =>
                {
                    TriggerWire.TriggerDto d = dto;
                    // Prefer in-memory — what the engine published a moment ago — over the disk.
                    string? c = dto.Id;
                    // A trigger with a null id never matches either source and always starts
                    // without a state.
                    TriggerWire.TriggerStateDto? e = c != null && inMemory.GetValueOrDefault(c) is TriggerWire.TriggerStateDto mem
                        ? mem
                        : c != null && onDisk.GetValueOrDefault(c) is TriggerWire.TriggerStateDto disk
                            ? disk
                            : null;
                    return TriggerWire.ToTrigger(TriggerWire.WithState(d, e, now));
                }).OfType<Trigger>());
        return result.AsReadOnly();
    }

    /// <summary>Persists the synced triggers' states, keeping what the file holds for every other trigger.</summary>
    public async Task SaveAsync(IReadOnlyList<Trigger> triggers, CancellationToken ct = default)
    {
        // Loading first is what keeps the states of triggers not in this call; the file is
        // rewritten whole, not patched.
        Dictionary<string, TriggerWire.TriggerStateDto> saved = this.Load();
        foreach (TriggerWire.TriggerDto dto in triggers.Select(TriggerWire.ToDto))
        {
            // A later trigger with the same id overwrites an earlier one, and every null id shares
            // the empty-string key.
            saved[dto.Id ?? ""] = TriggerWire.StateOf(dto);
        }

        // The runtime folder may not exist yet on a fresh project, and the atomic write needs it
        // in place.
        ProjectRuntimeStorage.EnsureFolder(this.Folder);
        await AtomicFile.WriteAllTextAsync(this.Path, JsonSerializer.Serialize(new TriggerWire.StateEnvelope(CurrentVersion, saved), TriggerWire.JsonOptions), ct);
    }

    /// <summary>Same as <see cref="SaveAsync"/>, but synchronous.</summary>
    public void Save(IReadOnlyList<Trigger> triggers)
    {
        Dictionary<string, TriggerWire.TriggerStateDto> saved = this.Load();
        foreach (TriggerWire.TriggerDto dto in triggers.Select(TriggerWire.ToDto))
        {
            saved[dto.Id ?? ""] = TriggerWire.StateOf(dto);
        }

        ProjectRuntimeStorage.EnsureFolder(this.Folder);
        AtomicFile.WriteAllText(this.Path, JsonSerializer.Serialize(new TriggerWire.StateEnvelope(CurrentVersion, saved), TriggerWire.JsonOptions));
    }

    /// <summary>
    /// Builds the document from the given triggers only, without merging in what the file holds;
    /// duplicate ids resolve to the last one.
    /// </summary>
    internal static string Serialize(IReadOnlyList<Trigger> triggers) => JsonSerializer.Serialize(new TriggerWire.StateEnvelope(
            CurrentVersion,
            triggers.Select(TriggerWire.ToDto)
                .GroupBy(d => d.Id ?? "", StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => TriggerWire.StateOf(g.Last()), StringComparer.Ordinal)),
        TriggerWire.JsonOptions);

    /// <summary>
    /// Reads every persisted state. The reader is tolerant: a missing or unreadable file, malformed JSON or a document
    /// a newer version of this store wrote all end up empty, and the affected triggers start without a state.
    /// </summary>
    private Dictionary<string, TriggerWire.TriggerStateDto> Load()
    {
        try
        {
            if (!File.Exists(this.Path))
            {
                return new Dictionary<string, TriggerWire.TriggerStateDto>(StringComparer.Ordinal);
            }

            TriggerWire.StateEnvelope? envelope = JsonSerializer.Deserialize<TriggerWire.StateEnvelope>(File.ReadAllText(this.Path), TriggerWire.JsonOptions);
            // Unknown newer version: unknown field meanings — treat it the same as 'no file'
            return envelope == null || envelope.Version > CurrentVersion
                ? new Dictionary<string, TriggerWire.TriggerStateDto>(StringComparer.Ordinal)
                : new Dictionary<string, TriggerWire.TriggerStateDto>(envelope.Triggers ?? new Dictionary<string, TriggerWire.TriggerStateDto>(), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Dictionary<string, TriggerWire.TriggerStateDto>(StringComparer.Ordinal);
        }
    }
}
