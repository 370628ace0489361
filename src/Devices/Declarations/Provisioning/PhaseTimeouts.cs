using System.Text.Json;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// Declared per-phase time budgets in milliseconds, keyed by operation then phase; stored in
/// <c>devices.json</c> as <c>{ "start": { "bootCompleted": 120000 } }</c>. A phase without an
/// entry keeps its <see cref="InstancePhase.DefaultTimeout"/>.
/// </summary>
[JsonConverter(typeof(PhaseTimeoutsJsonConverter))]
public sealed class PhaseTimeouts
{
    private readonly Dictionary<(string Operation, string Phase), int> _ms = [];

    /// <summary>No declared budgets.</summary>
    public PhaseTimeouts()
    {
    }

    /// <summary>The given budgets.</summary>
    public PhaseTimeouts(IEnumerable<(string Operation, string Phase, int TimeoutMs)> entries)
    {
        foreach (var (operation, phase, ms) in entries)
        {
            _ms[(operation, phase)] = ms;
        }
    }

    /// <summary>The declared budget of one phase, or null.</summary>
    public int? Ms(string operation, string phase) => _ms.TryGetValue((operation, phase), out var ms) ? ms : null;

    /// <summary>A copy with one slot set, or cleared when <paramref name="ms"/> is null.</summary>
    public PhaseTimeouts With(string operation, string phase, int? ms)
    {
        var copy = new PhaseTimeouts(GetEntries());
        if (ms is { } value)
        {
            copy._ms[(operation, phase)] = value;
        }
        else
        {
            copy._ms.Remove((operation, phase));
        }

        return copy;
    }

    /// <summary>Every declared budget.</summary>
    public IEnumerable<(string Operation, string Phase, int TimeoutMs)> GetEntries() =>
        _ms.Select(e => (e.Key.Operation, e.Key.Phase, e.Value));

    /// <summary>
    /// Why these budgets cannot apply to <paramref name="operations"/> (an unknown operation or
    /// phase, or a budget under 1 ms), or null when they all can.
    /// </summary>
    public string? Refusal(IReadOnlyList<InstanceOperation> operations)
    {
        foreach (var (operation, phase, ms) in GetEntries())
        {
            var declared = operations.FirstOrDefault(o => o.Id == operation);
            if (declared is null)
            {
                return $"timeoutMs names the operation '{operation}', which this device does not have ({string.Join(", ", operations.Select(o => o.Id))}).";
            }

            if (declared.Phases.All(p => p.Id != phase))
            {
                return $"timeoutMs names the phase '{phase}' of '{operation}', which has only {string.Join(", ", declared.Phases.Select(p => p.Id).Distinct())}.";
            }

            if (ms < 1)
            {
                return $"timeoutMs for '{operation}'/'{phase}' must be at least 1 ms, not {ms}.";
            }
        }

        return null;
    }
}

/// <summary>Reads and writes <see cref="PhaseTimeouts"/> as nested operation → phase → ms objects.</summary>
internal sealed class PhaseTimeoutsJsonConverter : JsonConverter<PhaseTimeouts>
{
    public override PhaseTimeouts Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var nested = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(ref reader, options) ?? [];
        return new PhaseTimeouts(nested.SelectMany(o => o.Value.Select(p => (o.Key, p.Key, p.Value))));
    }

    public override void Write(Utf8JsonWriter writer, PhaseTimeouts value, JsonSerializerOptions options)
    {
        var nested = value.GetEntries()
            .GroupBy(e => e.Operation)
            .ToDictionary(o => o.Key, o => o.ToDictionary(e => e.Phase, e => e.TimeoutMs));
        JsonSerializer.Serialize(writer, nested, options);
    }
}
