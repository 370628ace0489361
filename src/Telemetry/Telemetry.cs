using System.Text.Json.Nodes;
using BridaVan.Telemetry;

namespace BridaVan.Telemetry;

/// <summary>
/// The telemetry facade: owns the enriched context and fans events out to its
/// processors. Instantiable for tests; <see cref="Shared"/> is a lazily built,
/// environment-configured singleton.
/// </summary>
public sealed class Telemetry
{
    private static readonly Lazy<Telemetry> LazyShared = new(CreateShared);

    private readonly TelemetryOptions _options;
    private readonly TelemetryContext _context;
    private readonly List<ITelemetryProcessor> _processors = [];
    private readonly CallStack _callStack = new();

    public Telemetry(TelemetryOptions? options = null)
    {
        _options = options ?? new TelemetryOptions();
        if (_options.Enabled)
        {
            // When disabled the context stays default and is never read, because Record returns
            // Noop first.
            _context = InitContext();
        }
    }

    /// <summary>
    /// The process-wide instance, configured from environment variables. Lazy and
    /// self-guarded: reads the environment and starts the Segment worker on first
    /// access. Construction never throws and never opens network connections.
    /// </summary>
    public static Telemetry Shared => LazyShared.Value;

    public bool Enabled => _options.Enabled;

    /// <summary>
    /// Adds a processor, keeping any already registered.
    /// </summary>
    public void AddProcessor(ITelemetryProcessor processor)
    {
        ArgumentNullException.ThrowIfNull(processor);
        lock (_processors)
        {
            _processors.Add(processor);
        }
    }

    /// <summary>Replaces all registered processors.</summary>
    public void SetProcessors(IEnumerable<ITelemetryProcessor> processors)
    {
        ArgumentNullException.ThrowIfNull(processors);
        lock (_processors)
        {
            _processors.Clear();
            _processors.AddRange(processors);
        }
    }

    /// <summary>
    /// Opens a telemetry scope for an instrumented call: pushes a call ID onto the
    /// call stack and, on <see cref="TelemetryScope.Dispose"/>, emits a "Function
    /// called" event. Always safe: failures degrade to a no-op scope.
    /// </summary>
    public TelemetryScope Record(string functionName, JsonObject? attributes = null, string module = "BridaVan")
    {
        if (!_options.Enabled)
        {
            return TelemetryScope.Noop;
        }

        try
        {
            var callId = _callStack.PushCall();
            return new TelemetryScope(this, module, functionName, callId, attributes);
        }
        catch (Exception)
        {
            return TelemetryScope.Noop;
        }
    }

    public async ValueTask FlushAsync(CancellationToken cancellationToken = default)
    {
        foreach (var processor in SnapshotProcessors())
        {
            try
            {
                await processor.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Never propagate a processor failure out of a flush.
            }
        }
    }

    internal void CompleteScope(TelemetryScope scope, double durationMs, Exception? exception)
    {
        try
        {
            var attributes = new JsonObject
            {
                ["module"] = scope.Module,
                ["fn_name"] = scope.FunctionName,
            };
            if (scope.ExtraAttributes is not null)
            {
                foreach (var (key, value) in scope.ExtraAttributes)
                {
                    // Extra attributes overwrite module and fn_name, but call_id and duration_ms
                    // are set afterwards and always win.
                    attributes[key] = value?.DeepClone();
                }
            }

            attributes["call_id"] = scope.CallId;
            attributes["duration_ms"] = durationMs;
            if (exception is not null)
            {
                attributes["exception"] = new JsonObject
                {
                    ["type"] = exception.GetType().Name,
                    ["message"] = exception.Message,
                };
            }

            // Snapshot the stack at emit time, outermost first; the call's own ID
            // is popped only afterwards.
            var context = _context with { CallStack = _callStack.Current };
            foreach (var processor in SnapshotProcessors())
            {
                try
                {
                    // The same attributes object goes to every processor, so processors must not
                    // change it.
                    processor.RecordEvent("Function called", attributes, context);
                }
                catch (Exception)
                {
                    // Never propagate a processor failure out of the caller's work.
                }
            }
        }
        catch (Exception)
        {
            // Never propagate telemetry failures out of the instrumented call.
        }
        finally
        {
            // Always unwind the stack, even if emit failed.
            _callStack.PopCall();
        }
    }

    private static Telemetry CreateShared()
    {
        try
        {
            var options = TelemetryOptions.FromEnvironment();
            var telemetry = new Telemetry(options);
            if (options.Enabled && options.Segment is { } segmentOptions)
            {
                telemetry.AddProcessor(new SegmentProcessor(segmentOptions));
                // The handler is registered only when a Segment processor exists, and waits at
                // most 2 seconds so shutdown is not held up.
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try
                    {
                        // Wait blocks a ProcessExit thread; sync-over-async is accepted here
                        // because no other work remains.
                        telemetry.FlushAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
                    }
                    catch (Exception)
                    {
                        // Best-effort drain at process exit.
                    }
                };
            }

            return telemetry;
        }
        catch (Exception)
        {
            // Never let telemetry setup crash the host: fall back to a disabled
            // instance.
            return new Telemetry(new TelemetryOptions { Enabled = false, Segment = null });
        }
    }

    private ITelemetryProcessor[] SnapshotProcessors()
    {
        lock (_processors)
        {
            // The array is taken under the lock so processor calls run outside it, and a processor
            // can call back into AddProcessor without deadlock.
            return [.. _processors];
        }
    }

    private TelemetryContext InitContext() => new()
    {
        AnonymousId = ResolveAnonymousId(),
        App = new TelemetryAppContext(_options.AppName, _options.AppVersion),
        Os = new TelemetryOsContext(
            GetOsName(),
            System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            Environment.OSVersion.Version.ToString()),
        Platform = new TelemetryPlatformContext(
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Environment.Version.ToString()),
        SessionId = _options.SessionId,
        GroupId = _options.GroupId,
        Device = new TelemetryDeviceContext(_options.DeviceId ?? DeviceId.GetHashedId() ?? Guid.NewGuid().ToString()),
    };

    private string ResolveAnonymousId()
    {
        try
        {
            // A provider that returns null falls back to the file-based ID; a provider that throws
            // gives a random per-process ID.
            return _options.AnonymousIdProvider?.Invoke() ?? AnonymousId.Get();
        }
        catch (Exception)
        {
            return Guid.NewGuid().ToString();
        }
    }

    private static string GetOsName()
    {
        if (OperatingSystem.IsWindows())
        {
            return "Windows";
        }

        if (OperatingSystem.IsLinux())
        {
            return "Linux";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "Darwin";
        }

        return Environment.OSVersion.Platform.ToString();
    }
}
