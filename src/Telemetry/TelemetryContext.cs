namespace BridaVan.Telemetry;

/// <summary>What every event says about where it comes from; fixed per process but the call stack.</summary>
public sealed record TelemetryContext
{
    public string AnonymousId { get; init; } = "";

    public TelemetryAppContext App { get; init; } = new("", "");

    public TelemetryOsContext Os { get; init; } = new("", "", "");

    public TelemetryPlatformContext Platform { get; init; } = new("", "");

    public TelemetryDeviceContext? Device { get; init; }

    public string? SessionId { get; init; }

    public string? GroupId { get; init; }

    public string? UserId { get; init; }

    /// <summary>The ids of the open instrumented calls, outermost first.</summary>
    public IReadOnlyList<string> CallStack { get; init; } = [];
}

public sealed record TelemetryAppContext(string Name, string Version);

public sealed record TelemetryOsContext(string Name, string Version, string Release);

public sealed record TelemetryPlatformContext(string Arch, string DotnetVersion);

public sealed record TelemetryDeviceContext(string Id);
