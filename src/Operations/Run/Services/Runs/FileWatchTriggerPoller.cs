using System.Collections.Concurrent;
using System.Collections.Frozen;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Shared;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
///     Polls file watch triggers once per runtime tick. Fingerprinting the watched paths is
///     dispatched onto a background task, so hashing large files doesn't run on the caller's
///     thread.
/// </summary>
public sealed class FileWatchTriggerPoller(ProjectTriggers binder, TriggerFirer firer) : ITriggerPoller
{
    /// <summary>
    /// Polls each enabled file watch trigger in turn; a tolerated failure in one is logged and the
    /// rest still run.
    /// </summary>
    public async Task PollAsync(string projectRoot)
    {
        var triggers = firer.Selection.Of<FileWatchTrigger>(binder).Where(f => f.Enabled).ToList();
        foreach (var trigger in triggers)
        {
            try
            {
                await PollOneAsync(trigger, projectRoot);
            }
            catch (Exception exception) when (Boundary.Tolerates(exception))
            {
                firer.LogFailure($"[Triggers] File trigger {trigger.Id} failed: {exception.Message}");
            }
        }
    }

    private async Task PollOneAsync(FileWatchTrigger trigger, string projectRoot)
    {
        // Duplicate paths keep their first entry, so the dictionary never throws on a repeated
        // key; disabled paths are never fingerprinted.
        var fingerprints = await Task.Run(() => trigger.Paths
            .Where(p => p.Enabled)
            .DistinctBy(p => p.Path, StringComparer.Ordinal)
            .ToDictionary(p => p.Path, PathFingerprint.Take, StringComparer.Ordinal));
        var decision = trigger.Evaluate(fingerprints);
        if (!decision.Changed)
        {
            return;
        }

        // Only a firing decision stamps LastRunUtc; a change that doesn't fire still commits the
        // new fingerprints.
        FileWatchTrigger next = decision.Fire
            ? decision.Next with { LastRunUtc = DateTimeOffset.UtcNow }
            : decision.Next;
        // Commit comes before firing, so a trigger whose state couldn't be saved, or whose lease
        // is elsewhere, never fires.
        if (!await firer.CommitAsync(trigger, next) || !decision.Fire)
        {
            return;
        }

        firer.Log($"[Triggers] Firing file watch {next.Kind} {next.TargetPath} (trigger {next.Id}).");
        await firer.FireAsync(next, projectRoot, Provenance(decision.FiredBy));
    }

    private const int MaxNamedPaths = 3;

    /// <summary>
    /// Names at most three changed paths by leaf name, e.g. five paths give "Changed: a, b, c and 2
    /// more". A path whose leaf is empty, such as a root, is shown whole.
    /// </summary>
    internal static string Provenance(IReadOnlyList<string> firedBy)
    {
        var names = firedBy.Select(p => Path.GetFileName(Path.TrimEndingDirectorySeparator(p))!
                                        is { Length: > 0 } leaf ? leaf : p).ToList();
        var list = names.Count <= MaxNamedPaths
            ? string.Join(", ", names)
            : $"{string.Join(", ", names.Take(MaxNamedPaths))} and {names.Count - MaxNamedPaths} more";
        return "Changed: " + list;
    }
}
