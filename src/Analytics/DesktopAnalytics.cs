using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.App;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Analytics;
using BridaVan.Shared.Analytics;
using Microsoft.Extensions.DependencyInjection;
using PostHog;
using PostHog.Api;
using PostHog.Config;

namespace BridaVan.Analytics;

/// <summary>
/// The production <see cref="IDesktopAnalytics"/>: turns the typed events into PostHog
/// capture calls behind the consent gate.
/// </summary>
/// <remarks>
/// Nothing here throws at a caller — an analytics failure never becomes an operation
/// failure. The queue is bounded, and the send-time gate
/// drops anything whose consent turned off before the flush.
/// </remarks>
public sealed class DesktopAnalytics : IDesktopAnalytics, IAsyncDisposable
{
    /// <summary>
    /// Passed to the PostHog queue; events past this bound are not kept.
    /// </summary>
    private const int QueueLimit = 1000;

    private const int Retries = 3;

    private static readonly TimeSpan RefreshEvery = TimeSpan.FromSeconds(30);

    private readonly IPostHogClient _client;
    private readonly ServiceProvider _services;
    private readonly AnalyticsGate _gate;
    private readonly Dictionary<string, object?> _super;
    private readonly bool _ciMode;
    private readonly TimeProvider _time;
    private volatile Identity _identity = new(null, null);
    private long _lastRefresh;

    private DesktopAnalytics(
        IPostHogClient client,
        ServiceProvider services,
        AnalyticsGate gate,
        Dictionary<string, object?> super,
        bool ciMode,
        TimeProvider time
    )
    {
        _client = client;
        _services = services;
        _gate = gate;
        _super = super;
        _ciMode = ciMode;
        _time = time;
    }

    public static DesktopAnalytics Create(
        AnalyticsSettings settings,
        AnalyticsGate gate,
        AnalyticsSource source,
        TimeProvider? time = null,
        HttpMessageHandler? handler = null
    )
    {
        if (!settings.IsConfigured)
        {
            throw new ArgumentException("Analytics needs a project key and a host.", nameof(settings));
        }

        // BeforeSend closes over this variable; it is assigned on return below, before the client
        // can flush anything.
        DesktopAnalytics self = null!;
        ServiceCollection services = new();
        services.AddPostHog(builder =>
        {
            builder.PostConfigure(options =>
            {
                options.ProjectToken = settings.ProjectKey;
                options.HostUrl = settings.Host!;
                // Client mode, not server mode, for the PostHog SDK.
                options.IsServer = false;
                options.MaxQueueSize = QueueLimit;
                options.MaxRetries = Retries;
                options.BeforeSend = captured => self.BeforeSend(captured);
            });

            if (handler is not null)
            {
                // Replaces the primary handler, so a supplied handler sees every request the SDK
                // makes.
                builder.ConfigureHttpClient(http => http.ConfigurePrimaryHttpMessageHandler(() => handler));
            }
        });

        // This provider owns the client and is disposed with this instance.
        var provider = services.BuildServiceProvider();

        // The assignment inside return also fills the variable the BeforeSend callback reads.
        return self = new DesktopAnalytics(
            provider.GetRequiredService<IPostHogClient>(),
            provider,
            gate,
            SuperPropertiesOf(source),
            source.CliMode is AnalyticsCliMode.Ci,
            time ?? TimeProvider.System
        );
    }

    private static Dictionary<string, object?> SuperPropertiesOf(AnalyticsSource source)
    {
        Dictionary<string, object?> values = new(StringComparer.Ordinal)
        {
            ["client"] = EventProperties.SnakeCase(source.Client.ToString()),
            ["app_version"] = source.AppVersion,
            ["os"] = OsName(),
            ["arch"] = RuntimeInformation.OSArchitecture switch
            {
                Architecture.X64 => "x64",
                Architecture.Arm64 => "arm64",
                _ => "other",
            },
            ["consent_version"] = 2,
            ["build_channel"] = BuildChannelOf(source.AppVersion),
            ["entitlement"] = "none",
        };

        if (source.SdkVersion is not null)
        {
            values["sdk_version"] = source.SdkVersion;
        }

        if (source.CliMode is { } mode)
        {
            values["cli_mode"] = EventProperties.SnakeCase(mode.ToString());
        }

        return values;
    }

    private static string OsName() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "other";

    /// <summary>From the version string alone.</summary>
    public static string BuildChannelOf(string version) =>
        version.Contains("-rc", StringComparison.OrdinalIgnoreCase)
            ? "rc"
            : version.Contains('-', StringComparison.Ordinal) || version == "0.0.1"
                ? "dev"
                : "release";

    public void Capture(IDesktopEvent desktopEvent)
    {
        try
        {
            // Only starts a background refresh; the check below reads the state left by the
            // previous refresh.
            RefreshNowAndThen();

            // Events need both an open gate and an installation id; either missing drops the event
            // silently.
            if (!_gate.IsOpen || _gate.InstallationId is not { } installationId)
            {
                return;
            }

            Dictionary<string, object?> properties;
            // Identify writes entitlement under the same lock, so the copy never sees a dictionary
            // mid-update.
            lock (_super)
            {
                properties = new Dictionary<string, object?>(_super, StringComparer.Ordinal);
            }

            // Event properties overwrite a super property of the same name.
            foreach (var (key, value) in EventProperties.Of(desktopEvent))
            {
                properties[key] = value;
            }

            var identity = _identity;
            // CI runs never carry a user id, even after Identify.
            if (!_ciMode && identity.UserId is not null)
            {
                properties["user_id"] = identity.UserId;
            }

            GroupCollection? groups = identity.Workspace is { } workspace ? new GroupCollection { { "workspace", workspace } } : null;
            // The installation id is the distinct id, so events stay pseudonymous unless user_id
            // is added.
            _client.Capture(installationId.ToString("D"), desktopEvent.Name, properties, groups);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // Losing an event is the accepted loss; the agent continues.
        }
    }

    /// <remarks>
    /// Memory only: nothing here is persisted.
    /// </remarks>
    public void Identify(string? userId, string? workspace, EntitlementKind entitlement)
    {
        // One reference swap, so a capture sees user and workspace from the same call.
        _identity = new Identity(userId, workspace);

        lock (_super)
        {
            _super["entitlement"] = EventProperties.SnakeCase(entitlement.ToString());
        }
    }

    public async Task RefreshAsync()
    {
        // The timestamp is set first so captures made during the refresh do not start another one.
        Interlocked.Exchange(ref _lastRefresh, _time.GetUtcNow().UtcTicks);
        await _gate.RefreshAsync().ConfigureAwait(false);
    }

    public async Task FlushAsync(TimeSpan limit)
    {
        try
        {
            // Waits at most the limit; the flush itself keeps running past it.
            await Task.WhenAny(_client.FlushAsync(), Task.Delay(limit)).ConfigureAwait(false);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The flush is best effort.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_services is not null)
        {
            await _services.DisposeAsync().ConfigureAwait(false);
        }
    }

    private CapturedEvent? BeforeSend(CapturedEvent captured)
    {
        // Checked again at send time: events queued before consent was withdrawn are dropped here.
        if (!_gate.IsOpen)
        {
            return null;
        }

        // The last pass before anything leaves the process.
        foreach (var key in captured.Properties.Keys.Where(k => !AllowList.Keys.Contains(k)).ToList())
        {
            captured.Properties.Remove(key);
        }

        return captured;
    }

    private void RefreshNowAndThen()
    {
        var now = _time.GetUtcNow().UtcTicks;
        var previous = Interlocked.Read(ref _lastRefresh);
        if (now - previous < RefreshEvery.Ticks)
        {
            return;
        }

        // Only the thread that wins the exchange starts a refresh; others within the same window
        // return.
        if (Interlocked.CompareExchange(ref _lastRefresh, now, previous) != previous)
        {
            return;
        }

        // Not awaited, so a capture never waits on the consent store or disk.
        _ = _gate.RefreshAsync();
    }

    /// <summary>
    /// Who the events belong to: the user, if identified, and the workspace the events
    /// are grouped by.
    /// </summary>
    private sealed record Identity(string? UserId, string? Workspace);
}
