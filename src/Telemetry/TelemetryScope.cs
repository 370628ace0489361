using System.Diagnostics;
using System.Text.Json.Nodes;

namespace BridaVan.Telemetry;

/// <summary>
/// One instrumented call. Pushes its call ID onto the telemetry call stack when
/// recorded, then on <see cref="Dispose"/> pops it and emits a "Function called"
/// event with the call's duration and (optional) recorded exception. A blocking
/// using-statement scope must be disposed in the task flow that created it
/// (AsyncLocal copy-on-await caveat documented on <c>CallStack</c>).
/// </summary>
public sealed class TelemetryScope : IDisposable
{
    /// <summary>
    /// A scope that does nothing: safe fallback when telemetry is disabled or a
    /// <see cref="Telemetry.Record"/> call threw.
    /// </summary>
    internal static readonly TelemetryScope Noop = new(null!, "", "", "", null);

    private readonly Telemetry _telemetry;
    private readonly long _startTimestamp;
    private Exception? _exception;
    private bool _disposed;

    internal TelemetryScope(
        Telemetry telemetry,
        string module,
        string functionName,
        string callId,
        JsonObject? extraAttributes)
    {
        _telemetry = telemetry;
        Module = module;
        FunctionName = functionName;
        CallId = callId;
        ExtraAttributes = extraAttributes;
        _startTimestamp = Stopwatch.GetTimestamp();
    }

    internal string Module { get; }
    internal string FunctionName { get; }
    internal string CallId { get; }
    internal JsonObject? ExtraAttributes { get; }

    /// <summary>
    /// Attaches an exception to the emitted event as <c>attributes.exception</c>.
    /// First exception wins; later calls are ignored.
    /// </summary>
    public void RecordException(Exception exception)
    {
        if (_telemetry is null)
        {
            return;
        }

        // RecordException has no lock, so it is meant to be called from the scope's own flow.
        _exception ??= exception;
    }

    public void Dispose()
    {
        // A second Dispose returns early, so the call ID is never popped twice or emitted twice.
        if (_disposed || _telemetry is null)
        {
            return;
        }

        _disposed = true;
        // Duration runs from construction to Dispose and uses the monotonic Stopwatch, so
        // wall-clock changes do not affect it.
        var durationMs = Stopwatch.GetElapsedTime(_startTimestamp).TotalMilliseconds;
        _telemetry.CompleteScope(this, durationMs, _exception);
    }
}
