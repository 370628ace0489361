namespace BridaVan.Devices.Declarations.Provisioning;

/// <summary>
/// A discoverable thing on the host that could become an instance: a VM armada doesn't
/// know yet, say, which the host could adopt as a new instance if the operator chose to.
/// </summary>
/// <remarks>
/// The host folds candidates across every discovery it holds. A candidate the host could
/// also <i>provision</i> (carries a <see cref="Provisioner"/>) is adopted device-side — the
/// host commands its provisioner, the device persists its own instance. A candidate with no
/// <see cref="Provisioner"/> names a thing only a device can act on: the host forwards it and
/// the device decides (and may answer that what it found was never its to claim).
/// </remarks>
/// <param name="Source">
/// The discovery that found the candidate — the host's registry key, so folding is
/// per-source and a repeat folds, never duplicates.
/// </param>
/// <param name="Handle">
/// The thing's own address in the name it has on the host — unique within the source, and
/// the answer carried back. Persisting the host's name instead is the device's case with such
/// a source; forwarded candidates, whose names align, make persisting that name correct.
/// </param>
/// <param name="Name">
/// Its name as the host knows it.
/// </param>
/// <param name="Kind">
/// What it is — the named instance, or one the host could grow into one per
/// <see cref="Provisioner"/>. Open: a device either adopts or forwards, ignoring the kind.
/// </param>
/// <param name="Provisioner">
/// The provisioner armada holds that knows how to bring this candidate into being, or null
/// when the candidate names a thing only a device can act on — armada forwards it unread.
/// </param>
public sealed record InstanceCandidate(
    string Source,
    string Handle,
    string Name,
    string Kind,
    string? Provisioner = null,
    /// <summary>
    /// Host-disclosed status, advisory only — armada acts on the instance's own state,
    /// never this.
    /// </summary>
    string? Detail = null,
    /// <summary>
    /// What stops adopting this candidate, known to the finder, so the host doesn't have
    /// to wait for <c>Create</c> to refuse. Null means adoptable.
    /// </summary>
    string? Blocker = null)
{
    /// <summary>True when the host's provisioner claims this candidate (see the type note).</summary>
    public bool TakesLease => Provisioner is not null;
}
