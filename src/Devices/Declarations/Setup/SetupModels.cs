using System.Collections.Generic;
using System.Linq;

namespace BridaVan.Devices.Declarations.Setup;

/// <summary>Whether a <see cref="Prerequisite"/> is host tooling the user installs, or a permission the user grants.</summary>
public enum PrerequisiteKind
{
    /// <summary>
    /// Tooling is the default kind of a Prerequisite, so a prerequisite built without a kind counts
    /// as tooling.
    /// </summary>
    Tooling,
    /// <summary>
    /// A permission is granted by the user instead of installed, so Command and Installable usually
    /// matter less here.
    /// </summary>
    Permission,
    /// <summary>An installed OS/system component: unmet, the host cannot have the device at all.</summary>
    Platform,
    /// <summary>A persistent configuration object.</summary>
    Configuration,
    /// <summary>A check that is run rather than installed; not a step for the user.</summary>
    Check,
    /// <summary>A component built from source rather than installed; not a step for the user.</summary>
    BuiltFromSource,

    // The setups name kinds in their own words; each word below is the kind above that it means.
    Device = Platform,
    Variable = Platform,
    Environment = Tooling,
    Required = Tooling,
    File = Tooling,
    Manual = Tooling,
}

/// <summary>
/// One condition that must hold for a device to work on this machine, plus remediation hints.
/// <paramref name="Label"/> and <paramref name="IsFulfilled"/> are the stable API.
/// <see cref="Kind"/>, <see cref="Detail"/>, <see cref="Command"/>, <see cref="Url"/>, <see cref="LinkLabel"/>
/// and <see cref="Installable"/> are remediation details.
/// </summary>
/// <remarks>
/// <see cref="Installable"/> says whether <see cref="Command"/> can be run on the user's behalf.
/// </remarks>
public sealed record Prerequisite(
    string Label,
    bool IsFulfilled,
    PrerequisiteKind Kind = PrerequisiteKind.Tooling,
    string? Detail = null,
    string? Command = null,
    string? Url = null,
    string? LinkLabel = null,
    bool Installable = false);

/// <summary>
/// The result of a check, or, across awaitable setup calls, where a run currently is.
/// </summary>
public abstract record SetupStatus(IReadOnlyList<Prerequisite> Prerequisites)
{
    /// <summary>The prerequisites that are not fulfilled.</summary>
    public IEnumerable<Prerequisite> Unmet => Prerequisites.Where(p => !p.IsFulfilled);

    /// <summary>
    /// Sealed so derived records cannot bring back the compiler-generated ToString, which would
    /// print every property and the whole prerequisite list; each status prints only its type name,
    /// e.g. "Missing" or "Installing".
    /// </summary>
    public sealed override string ToString() => GetType().Name;

    // =================================================================
    // Unchecked, nothing has been observed yet.
    // =================================================================

    /// <summary>Not inspected.</summary>
    public sealed record Unchecked() : SetupStatus([]);

    // =================================================================
    // Terminal.
    // =================================================================

    /// <summary>This host cannot drive the device at all, whatever the user fixes.</summary>
    public sealed record Unsupported(IReadOnlyList<Prerequisite> Prerequisites) : SetupStatus(Prerequisites)
    {
        /// <summary><see cref="Prerequisite.Label"/> of the first unmet prerequisite.</summary>
        public string? Reason => Unmet.FirstOrDefault()?.Label;
    }

    /// <summary>Not yet usable, and the user can make it so. <see cref="LastFailure"/> is why.</summary>
    public sealed record Missing(IReadOnlyList<Prerequisite> Prerequisites, string? LastFailure = null)
        : SetupStatus(Prerequisites)
    {
        /// <summary>The remediation that last failed if known; otherwise <see cref="Prerequisite.Label"/> of the first unmet one.</summary>
        public string? Reason => LastFailure ?? Unmet.FirstOrDefault()?.Label;
    }

    // =================================================================
    // Occurrence: e.g. setup run, install, removal.
    // =================================================================

    /// <summary>A setup operation is being waited on.</summary>
    public abstract record Busy(
        IReadOnlyList<Prerequisite> Prerequisites,
        SetupOperation Operation,
        SetupProgress? Progress) : SetupStatus(Prerequisites);

    /// <summary>An install being waited on, with progress when known, otherwise <c>null</c>.</summary>
    public sealed record Installing(
        IReadOnlyList<Prerequisite> Prerequisites,
        SetupOperation Operation,
        SetupProgress? Progress = null) : Busy(Prerequisites, Operation, Progress);

    /// <summary>A removal being waited on, with progress when known, otherwise <c>null</c>.</summary>
    public sealed record Removing(
        IReadOnlyList<Prerequisite> Prerequisites,
        SetupOperation Operation,
        SetupProgress? Progress = null) : Busy(Prerequisites, Operation, Progress);

    /// <summary>
    /// Ready to drive the device.
    /// </summary>
    public sealed record Present(IReadOnlyList<Prerequisite> Prerequisites) : SetupStatus(Prerequisites);
}
