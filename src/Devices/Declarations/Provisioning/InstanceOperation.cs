using System.Collections.Generic;

namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// One verb an instance can be asked to perform, declared by its provisioner: a legal
/// move from a set of <see cref="From">origin states</see> through a
/// <see cref="Transition">transitional state</see> to a set of
/// <see cref="To">destination states</see>, plus the phases that drive it.
/// </summary>
/// <remarks>
/// The instance holds whatever <see cref="InstanceState"/> it truly is and reports it via
/// <see cref="IInstance.State"/>; operations adapt around that knowledge. Starting is a
/// move <i>from</i> any non-running state; the lifecycle example (Cold ⇄ Warm ⇄ Hot)
/// only works because each direction declares the states it may start from. The session
/// never interpolates the state into a leaf's verbs: leaf commands are fixed strings over
/// fixed phase names, and the device's own control protocol carries verb and subject.
/// </remarks>
public sealed record InstanceOperation(
    string Id,
    string Label,
    string? Blurb,
    string? Icon,
    /// <summary>
    /// The operation destroys what it acts on (a delete, a uninstall). Rendered in a
    /// destructive style; nothing else changes.
    /// </summary>
    bool IsDestructive,
    IReadOnlyList<InstanceState> From,
    InstanceState Transition,
    IReadOnlyList<InstanceState> To,
    IReadOnlyList<InstancePhase> Phases);
