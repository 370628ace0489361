using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.Devices.Declarations.Specs;
using System.Text.Json.Serialization;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// A named label/value pair shown by <see cref="InstanceDetail"/>. A typed
/// record rather than a tuple so the JSON payload carries field names a
/// client may render generically.
/// </summary>
public sealed record InstanceDetailField(string Label, string Value);

/// <summary>
/// Operator-facing extras describing a provisioned instance. Everything is
/// optional.
/// </summary>
/// <param name="Summary">An optional one-line headline rendered above
/// the fields (e.g. <c>"Windows 11 Pro"</c>); <c>null</c> omits it.</param>
/// <param name="Fields">The labeled values to show, in display order.</param>
public sealed record InstanceDetail(string? Summary,
    IReadOnlyList<InstanceDetailField> Fields);

/// <summary>
/// A materialized provision: the acquired instance, the clients it exports
/// and the ownership policy this lease carries.
/// </summary>
/// <param name="Policy">The lease's teardown policy.</param>
public sealed record ProvisionLease(
    DeviceRef.InstanceRef Instance,
    IReadOnlyList<ClientSpec> Exported,
    TeardownPolicy Policy,
    CreatedBy CreatedBy = CreatedBy.Self,
    ProvisionSpec? LaunchedWith = null)
{
    /// <summary>
    /// Whether this call created the instance (<see cref="CreatedBy.Self"/>,
    /// the default) or adopted one that already existed.
    /// </summary>
    public CreatedBy CreatedBy { get; init; } = CreatedBy;

    /// <summary>
    /// The full spec this call provisioned with, if known.
    /// </summary>
    public ProvisionSpec? LaunchedWith { get; init; } = LaunchedWith;

    /// <summary>
    /// Derived from the instance's profile and left out of the JSON, so a round trip cannot carry a
    /// value that disagrees with Instance.
    /// </summary>
    [JsonIgnore]
    public string ProfileId => Instance.Profile.ProfileId;

    /// <summary>
    /// Derived from the instance and not serialized, so it always follows whatever Instance holds.
    /// </summary>
    [JsonIgnore]
    public string Provisioner => Instance.Provisioner;

    /// <summary>
    /// Compares the exported clients element by element rather than by list
    /// reference.
    /// </summary>
    public bool Equals(ProvisionLease? other) =>
        other is not null
        && Instance.Equals(other.Instance)
        && Exported.SequenceEqual(other.Exported)
        && Policy == other.Policy
        && CreatedBy == other.CreatedBy
        && object.Equals(LaunchedWith, other.LaunchedWith);

    /// <summary>
    /// Hashes the exported list by its count only, since the list reference differs between equal
    /// leases. Two leases equal under Equals always have the same count, so they hash alike even
    /// when their list instances differ.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Instance, Policy, CreatedBy, LaunchedWith, Exported.Count);
}

/// <summary>
/// Best-effort progress a provisioner narrates while an acquire runs.
/// </summary>
/// <param name="Phase">The coarse, machine-readable step (stable enough for a
/// client to key a spinner label on).</param>
/// <param name="Detail">An optional human-readable elaboration of the phase.</param>
/// <param name="Percent">Optional completion hint (<c>0</c>–<c>100</c>).</param>
public sealed record ProvisionProgress(
    string Phase,
    string? Detail = null,
    int? Percent = null);

/// <summary>
/// One instance's pair of independent policies, bundled as two named fields
/// (rather than a bare <c>(OnConnect, OnDisconnect)</c> tuple) so which half
/// is which stays legible at the call site.
/// </summary>
/// <param name="OnConnect">What an acquire does when the instance already
/// exists: reuse it as-is or fresh-provision regardless.</param>
/// <param name="OnDisconnect">What happens to the instance once it is
/// released.</param>
public sealed record Lifecycle(CreatePolicy OnConnect, TeardownPolicy OnDisconnect)
{
    /// <summary>
    /// Find-or-create, and stop the instance on disconnect.
    /// </summary>
    public static Lifecycle Persistent { get; } = new(CreatePolicy.Reuse, TeardownPolicy.Stop);

    /// <summary>
    /// Pave fresh on every acquire and terminate the instance on disconnect.
    /// </summary>
    public static Lifecycle Ephemeral { get; } = new(CreatePolicy.Fresh, TeardownPolicy.Terminate);

    /// <summary>
    /// Find-or-create, and keep the instance running on disconnect.
    /// </summary>
    public static Lifecycle AlwaysOn { get; } = new(CreatePolicy.Reuse, TeardownPolicy.KeepRunning);

    /// <summary>
    /// Find-or-create, and release the instance on disconnect.
    /// </summary>
    public static Lifecycle Pooled { get; } = new(CreatePolicy.Reuse, TeardownPolicy.Release);
}

/// <summary>
/// The machine a provisioner provisions, with its platform, an optional
/// version and its physical shape.
/// </summary>
/// <param name="Type">The machine class the provisioner provisions.</param>
/// <param name="Platform">The operating system the target is running — or is a
/// candidate for.</param>
/// <param name="Version">An optional platform/OS version
/// (<c>"11_23H2_EN"</c>) a caller pins a variant by; <c>null</c> is "any".</param>
/// <param name="Form">The physical shape of the target.</param>
public sealed record TargetSpec(TargetType Type, Platform Platform, string? Version, FormFactor Form);
