using System.Text.Json.Nodes;

namespace BridaVan.Telemetry;

/// <summary>
/// Processes and records telemetry events.
/// Implement this interface to send telemetry to various backends
/// (file, OTLP, console, etc.).
/// </summary>
public interface ITelemetryProcessor
{
    /// <summary>Record a telemetry event with optional attributes and context.</summary>
    void RecordEvent(string name, JsonObject? attributes, TelemetryContext? context);

    /// <summary>Flush any buffered telemetry data.</summary>
    ValueTask FlushAsync(CancellationToken cancellationToken = default);
}
