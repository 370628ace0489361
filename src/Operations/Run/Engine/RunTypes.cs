using System;
using System.Collections.Generic;
using BridaVan.Configuration;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Drivers;
using BridaVan.Devices.Services;
using BridaVan.Models;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Surface;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// Explicit secrets supplied by the host. <see cref="None"/> when the host supplied none.
/// </summary>
public sealed record RunSecrets(
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<Secret> AgentVisible,
    IReadOnlyDictionary<string, string> Authenticators
)
{
    /// <summary>
    /// Only the authenticator map ignores key case; Values uses the default comparer, so secret
    /// names there match case-sensitively.
    /// </summary>
    public static RunSecrets None { get; } = new(
        new Dictionary<string, string>(),
        Array.Empty<Secret>(),
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    );
}

/// <summary>
/// Each hook list defaults to empty rather than null, so the engine can iterate it without checks;
/// the single callbacks stay null when the host supplies none.
/// </summary>
public sealed record RunObservers
{
    public IReadOnlyList<IRunHooks> Run { get; init; } = Array.Empty<IRunHooks>();
    public IReadOnlyList<IAgentHooks> Agent { get; init; } = Array.Empty<IAgentHooks>();
    public IReadOnlyList<ISurfaceHooks> Surface { get; init; } = Array.Empty<ISurfaceHooks>();
    /// <summary>
    /// The host-owned callback raised when the tests are starting. It lives on the run
    /// boundary objects so the engine depends on no host-composition type.
    /// </summary>
    public Func<System.Threading.CancellationToken, System.Threading.Tasks.Task>? TestsStarting { get; init; }

    /// <summary>The resolved model for the active engine.</summary>
    public Func<ResolvedModel, System.Threading.Tasks.Task>? ModelResolved { get; init; }

    /// <summary>
    /// The resolved inference Reviewer's provider for the active engine.
    /// </summary>
    public Func<BridaVan.Models.IVlmProvider, System.Threading.Tasks.Task>? ReviewerResolved { get; init; }

    /// <summary>The name of the surface selected for this run.</summary>
    public Func<string, System.Threading.Tasks.Task>? SurfaceConnected { get; init; }

    /// <summary>
    /// Progress sink for device connection. The typed <see cref="BridaVan.Devices.Services.ConnectProgress"/>
    /// values emitted during provisioning and connection let a host render progress.
    /// Null when the host supplies no sink.
    /// </summary>
    public System.IProgress<ConnectProgress>? Connecting { get; init; }

    /// <summary>
    /// Kept explicit so hosts build observers with object initializers, setting only the hooks they
    /// need.
    /// </summary>
    public RunObservers()
    {
    }
}

/// <summary>
/// The resolved surface recipe — <see cref="Device"/> is the registered profile used when no
/// <see cref="CustomTools"/> are supplied.
/// </summary>
public sealed record SurfaceSpec(Profile Device)
{
    /// <summary>
    /// An empty config by default, which leaves the registered Device profile in effect.
    /// </summary>
    public CustomToolsConfig CustomTools { get; init; } = new();
    public bool AdHoc { get; init; }
}

public sealed record AgentSpec
{
    /// <summary>
    /// Defaults to CachingOverrides.None, so the agent runs with no caching overrides unless the
    /// host sets them.
    /// </summary>
    public CachingOverrides Caching { get; init; } = CachingOverrides.None;
    public ModelSelection Model { get; init; } = new();
    /// <summary>How an enqueued instruction is handled mid-run.</summary>
    public InFlightGuidanceConfig Guidance { get; init; } = new();
}

/// <summary>
/// Plan and SelectedTestFiles may be left null; only Target is required.
/// </summary>
public sealed record TestSpec(
    string Target,
    string? Plan = null,
    IReadOnlyList<string>? SelectedTestFiles = null
)
{
    /// <summary>The directory whose subtree bounds natural-language expansion.
    /// Null (default) leaves the guard inert.</summary>
    public string? TestsRoot { get; init; }
}

/// <summary>
/// The device could not be connected online. Distinct from generic build failure so one
/// actionable message can name the attempted device.
/// </summary>
public sealed class DeviceConnectException : SurfaceBuildException
{
    /// <summary>
    /// The message comes from ConnectFailure.Describe, so it names the device and reflects the
    /// inner failure; the inner exception is also kept for diagnosis.
    /// </summary>
    public DeviceConnectException(string deviceName, Exception innerException)
        : base(BridaVan.Devices.Drivers.ConnectFailure.Describe(deviceName, innerException), innerException)
    {
        DeviceName = deviceName;
    }

    /// <summary>For failures detected without an exception (e.g. response says not ready).</summary>
    public DeviceConnectException(string deviceName, string message)
        : base(message, null)
    {
        DeviceName = deviceName;
    }

    /// <summary>
    /// Set by both constructors, so a handler can always name the attempted device whatever
    /// produced the failure.
    /// </summary>
    public string DeviceName { get; }
}
