using BridaVan.App;
using BridaVan.Internal;

namespace BridaVan.Telemetry;

/// <summary>
/// Settings of <see cref="Telemetry"/>. Off unless enabled; events go to Segment only when
/// <see cref="Segment"/> is set.
/// </summary>
public sealed class TelemetryOptions
{
    public bool Enabled { get; init; }

    public string AppName { get; init; } = "bridavan-dotnet-sdk";

    public string AppVersion { get; init; } = App.AppVersion.Version;

    public string SessionId { get; init; } = Guid.NewGuid().ToString();

    public string? GroupId { get; init; }

    /// <summary>The device id to report; null uses the hashed machine id.</summary>
    public string? DeviceId { get; init; }

    /// <summary>Supplies the anonymous id; null (or a null answer) uses the id stored on disk.</summary>
    public Func<string?>? AnonymousIdProvider { get; init; }

    public SegmentOptions? Segment { get; init; }

    /// <summary>
    /// From <c>BRIDAVAN_TELEMETRY_ENABLED</c> (off by default), <c>BRIDAVAN_WORKSPACE_ID</c> as the
    /// group, and <c>BRIDAVAN_SEGMENT_WRITE_KEY</c>, without which nothing is sent to Segment.
    /// </summary>
    public static TelemetryOptions FromEnvironment() => new()
    {
        Enabled = EnvReader.Resolve(null, "BRIDAVAN_TELEMETRY_ENABLED", false),
        GroupId = EnvReader.Get("BRIDAVAN_WORKSPACE_ID"),
        Segment = EnvReader.Get("BRIDAVAN_SEGMENT_WRITE_KEY") is { } writeKey ? new SegmentOptions { WriteKey = writeKey } : null,
    };
}
