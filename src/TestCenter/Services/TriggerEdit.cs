using System.IO;
using System.Text.Json;

namespace BridaVan.TestCenter.Services;

/// <summary>A trigger window's edited configuration, carried to the Run Process that writes it: the
/// configuration document, and the run-once memories of the edited triggers.</summary>
/// <param name="ConfigJson">The whole <c>triggers.json</c> document, edited and untouched triggers
/// alike — so removal is the trigger being absent.</param>
/// <param name="EditedStateJson">The run-once memories of the triggers THIS window changed, keyed by id;
/// the holder's own are kept for every trigger left out.</param>
/// <param name="ExpectedRevision">The revision of the file this window read; the holder refuses the edit
/// when its file has moved on since.</param>
public sealed record TriggerEdit(string ConfigJson, string EditedStateJson, string? ExpectedRevision = null)
{
    /// <summary>An edit of all the triggers with the memories of the edited ones, and no expected
    /// revision.</summary>
    internal static TriggerEdit Of(IReadOnlyList<Trigger> all, IReadOnlyList<Trigger> edited) =>
        new(TriggerStore.Serialize(all), TriggerStateStore.Serialize(edited));

    /// <summary>The memory half of one trigger, as JSON.</summary>
    internal static string StateJson(Trigger trigger) => JsonSerializer.Serialize(TriggerWire.StateOf(
        TriggerWire.ToDto(trigger)), TriggerWire.JsonOptions);

    /// <summary>Every trigger's memory half by id (last wins, as on load).</summary>
    internal static Dictionary<string, string> StateById(IReadOnlyList<Trigger> triggers) =>
        triggers.GroupBy(t => t.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => StateJson(g.Last()), StringComparer.Ordinal);

    // Throws on a document this version cannot interpret (a newer app saved it) or a state map it cannot
    // read: reading those as zero triggers would send an edit that overwrote them.
    internal (IReadOnlyList<TriggerWire.TriggerDto> Statements, IReadOnlyDictionary<string, TriggerWire.TriggerStateDto> State) Read()
    {
        TriggerWire.Envelope? envelope;
        TriggerWire.StateEnvelope? state;
        try
        {
            envelope = JsonSerializer.Deserialize<TriggerWire.Envelope>(ConfigJson, TriggerWire.JsonOptions);
            state = JsonSerializer.Deserialize<TriggerWire.StateEnvelope>(EditedStateJson, TriggerWire.JsonOptions);
        }
        catch (JsonException error)
        {
            // Malformed JSON surfaces as InvalidDataException with the parser's message, so
            // callers catch one exception type.
            throw new InvalidDataException($"The edited triggers cannot be read: {error.Message}", error);
        }

        // A null envelope, such as the JSON literal null, is refused like a newer version rather
        // than read as zero triggers. Version 1 or lower is accepted.
        if (envelope is null || envelope.Version > 1)
            throw new InvalidDataException($"The edited triggers were written by a newer version of the app " +
                $"(v{envelope?.Version} > v1). Update BridaVan Desktop and its run service to the same version.");

        // A missing trigger list or state map reads as empty. That is fine here because the
        // envelope itself was present.
        return (envelope.Triggers ?? [], state?.Triggers ?? []);
    }
}
