using System.Text.Json.Nodes;

namespace BridaVan.Telemetry;

/// <summary>An event as <see cref="InMemoryProcessor"/> keeps it.</summary>
public sealed record TelemetryEvent(string Name, JsonObject? Attributes, TelemetryContext? Context, DateTimeOffset Timestamp);
