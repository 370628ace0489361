namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Identifies one run; StartedAt is the start time handed to every observer in OnRunStart.
/// </summary>
public sealed record RunHeader(string RunId, string ProjectPath, string DeviceId, DateTimeOffset StartedAt)
{
}
