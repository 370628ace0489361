using System.Text.Json.Nodes;
using BridaVan.Telemetry;

namespace BridaVan.Telemetry;

/// <summary>
/// Records telemetry events in memory; intended for unit tests.
/// </summary>
public sealed class InMemoryProcessor : ITelemetryProcessor
{
    private readonly Lock _lock = new();
    private readonly List<TelemetryEvent> _events = [];

    public void RecordEvent(string name, JsonObject attributes, TelemetryContext context)
    {
        // The timestamp is taken before the lock, so under contention list order can differ
        // slightly from timestamp order.
        var telemetryEvent = new TelemetryEvent(name, attributes, context, DateTimeOffset.UtcNow);
        lock (_lock)
        {
            _events.Add(telemetryEvent);
        }
    }

    public IReadOnlyList<TelemetryEvent> GetEvents()
    {
        lock (_lock)
        {
            // A copy is returned so callers can enumerate while other threads record events.
            return [.. _events];
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _events.Clear();
        }
    }

    public ValueTask FlushAsync(CancellationToken cancellationToken = default) => ValueTask.CompletedTask;
}
