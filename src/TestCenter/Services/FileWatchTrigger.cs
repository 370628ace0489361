namespace BridaVan.TestCenter.Services;

/// <summary>
/// Starts a profile session when its paths change on disk. It only starts, never cancels.
/// </summary>
/// <remarks>
/// Polled rather than held open; the interval is the latency the trigger has.
///
/// The baseline is fixed at the first poll, which starts nothing.
/// </remarks>
public sealed record FileWatchTrigger : Trigger
{
    /// <summary>
    /// The paths watched.
    /// </summary>
    public IReadOnlyList<WatchedPath> Paths
    {
        get;
        init;
    } = [];
    public FileWatchMatch Match
    {
        get;
        init;
    }
    /// <summary>
    /// Fingerprint per watched path at the close of the last poll, keyed by <see cref="WatchedPath.Path"/>. Empty until the first
    /// poll runs, which seeds it and starts nothing.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fingerprints
    {
        get;
        init;
    } = new Dictionary<string, string>();
    /// <summary>
    /// Paths that changed while a sibling path had not changed yet. Carried until every enabled path has a change to fire on
    /// together.
    /// </summary>
    public IReadOnlyList<string> PendingPaths
    {
        get;
        init;
    } = [];
    public override Trigger WithEnabled(bool enabled) => enabled && !Enabled ? Reseeded() with { Enabled = true } : this with { Enabled = enabled };
    /// <summary>A copy whose next poll seeds a fresh baseline, with nothing pending.</summary>
    public FileWatchTrigger Reseeded() => this with { Fingerprints = new Dictionary<string, string>(), PendingPaths = [] };
/// <summary>
/// A copy targeting new paths and match, with the seed kept only for paths both sets still watch — a changed path set would
/// otherwise leave pending changes naming paths that can no longer fire.
/// </summary>
public FileWatchTrigger Retargeted(IReadOnlyList<WatchedPath> paths, FileWatchMatch match, string profileId)
{
    var previous = Paths.Where(static p => p.Enabled).Select(static p => p.Path).ToHashSet(StringComparer.Ordinal);
    var keep = paths.Where(static p => p.Enabled).Select(static p => p.Path).Where(previous.Contains).ToHashSet(StringComparer.Ordinal);
    // Losing a previously watched path clears the pending set, as does a change of mode.
    var reconfigured = !previous.IsSubsetOf(keep);
    // Fingerprints are kept only for paths enabled in both sets; a newly added path has none, so
    // its first reading seeds it without counting as a change.
    var fingerprints = Fingerprints.Where(f => keep.Contains(f.Key)).ToDictionary(static f => f.Key, static f => f.Value, StringComparer.Ordinal);
    IReadOnlyList<string> pending = match != Match || reconfigured ? [] : [.. PendingPaths.Where(keep.Contains)];
    return this with { Paths = paths, Match = match, ProfileId = profileId, Fingerprints = fingerprints, PendingPaths = pending };
}
/// <summary>
/// Compare a reading of each enabled path against the last poll and decide whether to start a run.
/// </summary>
/// <remarks>
/// With <see cref="FileWatchMatch.Any"/> a single changed path fires. Otherwise changes are carried until every enabled path
/// has one, and then all of them fire together.
/// </remarks>
public FileWatchDecision Evaluate(IReadOnlyDictionary<string, string> observed)
{
    // Distinct so a path listed twice is read and required only once when every path must change.
    var enabled = Paths.Where(static p => p.Enabled).Select(static p => p.Path).Distinct(StringComparer.Ordinal).ToList();
    var (update, changed) = Observe(enabled, observed);
    var (fire, firedBy, pending) = Decide(enabled, changed);
    var next = this with { Fingerprints = update, PendingPaths = pending };
    // Changed reports whether the persisted state moved, independently of Fire: a first seeding or
    // a cleared pending set must also be saved.
    return new FileWatchDecision(fire, firedBy, next, Changed: !SameFingerprints(update) || !PendingPaths.SequenceEqual(pending, StringComparer.Ordinal));
}
/// <summary>
/// Reads the enabled paths against the last poll. A path with no reading keeps its last fingerprint, so a poll that could not
/// read it neither fires nor forgets it.
/// </summary>
/// <returns>The enabled set's readings, and the paths whose fingerprint moved since the last poll.</returns>
private (Dictionary<string, string>, List<string>) Observe(List<string> enabled, IReadOnlyDictionary<string, string> observed)
{
    Dictionary<string, string> update = new(StringComparer.Ordinal);
    List<string> changed = [];
    foreach (var path in enabled)
    {
        // A path with no previous fingerprint is being seeded, so its reading is recorded but
        // never counts as a change.
        Fingerprints.TryGetValue(path, out var previous);
        observed.TryGetValue(path, out var reading);
        // A null reading means the path could not be read; the previous fingerprint, if any,
        // carries over unchanged.
        if (reading is null)
        {
            if (previous is not null)
            {
                update[path] = previous;
            }
            continue;
        }
        update[path] = reading;
        if (previous is not null && !string.Equals(previous, reading, StringComparison.Ordinal))
        {
            changed.Add(path);
        }
    }
    return (update, changed);
}
/// <summary>
/// Whether the enabled set has changed enough to fire. Outside <see cref="FileWatchMatch.Any"/> every enabled path needs a
/// change, so a change carries until each has one.
/// </summary>
/// <returns>Whether to fire, the paths it fires for, and the pending set after this observation.</returns>
private (bool, IReadOnlyList<string>, List<string>) Decide(List<string> enabled, List<string> changed)
{
    if (Match == FileWatchMatch.Any)
    {
        return (changed.Count > 0, changed, []);
    }
    // Pending paths no longer enabled are dropped, so a disabled path cannot be left waiting
    // forever.
    var carried = PendingPaths.Where(enabled.Contains).Union(changed, StringComparer.Ordinal).ToList();
    // An empty enabled set never fires, because TrueForAll on an empty list would otherwise be
    // true every poll.
    return enabled.Count > 0 && enabled.TrueForAll(carried.Contains)
        ? (true, enabled, [])
        : (false, [], carried);
}
/// <summary>
/// Whether <paramref name="next"/> is the same baseline as the last poll. The pending set is compared separately.
/// </summary>
private bool SameFingerprints(Dictionary<string, string> next) =>
    next.Count == Fingerprints.Count && next.All(f => Fingerprints.TryGetValue(f.Key, out var previous) && string.Equals(previous, f.Value, StringComparison.Ordinal));
}
