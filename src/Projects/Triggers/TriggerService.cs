using System.IO;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;
using BridaVan.TestCenter.Services;

namespace BridaVan.Projects.Triggers;

/// <summary>
/// Project triggers as the use case sees them: which nodes run when one fires. Each mutation edits the whole
/// configuration through the edit port; a trigger whose target is a plan is stored with no profile.
/// </summary>
/// <param name="edits">Exclusive whole-configuration edits of the project's triggers.</param>
/// <param name="time">Reads UTC. Optional — <c>TimeProvider.System</c> when not given.</param>
public sealed class TriggerService(ITriggerEdits edits, TimeProvider? time = null)
{
    /// <summary>
    /// A target under this folder is a plan; the check ignores case, so "Plans/x" counts as well.
    /// </summary>
    private const string PlansPrefix = "plans/";

    private readonly ITriggerEdits edits = edits;
    /// <summary>
    /// Injectable so tests can fix the instant a clock is armed at.
    /// </summary>
    private readonly TimeProvider time = time ?? TimeProvider.System;

    private DateTimeOffset Now => time.GetUtcNow();

    /// <summary>The paths a file-watch trigger watches, each with whether it is a directory.</summary>
    /// <param name="paths">The paths as given; empty ones are skipped.</param>
    /// <returns>Paths with existence read at the working directory.</returns>
    public static IReadOnlyList<WatchedPath> Watched(IEnumerable<string> paths) =>
        [.. paths.Where(p => p.Length > 0).Select(p => new WatchedPath(p, Directory.Exists(p), true))];

    /// <summary>
    /// Every trigger of the project — enabled or not.
    /// </summary>
    /// <param name="root">The project's persistence root.</param>
    /// <returns>The triggers as stored.</returns>
    public static TriggerConfiguration List(ProjectRoot root) => new TriggerStore(root.Path).Load();

    /// <summary>
    /// Stores a new trigger for the node at <paramref name="targetPath"/>.
    /// </summary>
    /// <param name="root">The project's persistence root.</param>
    /// <param name="targetPath">The tree node the trigger runs — normalised here.</param>
    /// <param name="form">The trigger's type, profile and type fields.</param>
    /// <param name="cancellationToken">Bounds the edit's atomic read-modify-write.</param>
    /// <returns>The stored trigger and the placement its edit resolved to.</returns>
    public async Task<(Trigger Trigger, TriggerPlacement Placement)> AddAsync(
        ProjectRoot root, string targetPath, TriggerForm form, CancellationToken cancellationToken = default)
    {
        // Normalised first so the existence check and the stored target use the same path.
        var normalized = Node.NormalizePath(targetPath);
        // Only an existing file can be a target; a missing or directory path is refused before any
        // edit is taken.
        if (!File.Exists(root.Under(normalized)))
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound, $"'{normalized}' is no test or plan of the project.");
        }

        // The trigger, with its id, is built outside the edit, so the returned trigger is the one
        // appended.
        var trigger = form.New(normalized, normalized.StartsWith(PlansPrefix, StringComparison.OrdinalIgnoreCase), this.Now);
        // Appends inside the exclusive edit; a concurrent edit between load and save cannot drop
        // this trigger.
        var placement = await this.edits.EditAsync(root, all => [.. all, trigger], cancellationToken).ConfigureAwait(false);
        return (trigger, placement);
    }

    /// <summary>
    /// Rewrites the stored trigger under <paramref name="id"/> with the form's fields.
    /// </summary>
    /// <param name="root">The project's persistence root.</param>
    /// <param name="id">The trigger's id.</param>
    /// <param name="form">The replacing fields.</param>
    /// <param name="cancellationToken">Bounds the edit's atomic read-modify-write.</param>
    /// <returns>The edit's outcome.</returns>
    public Task<TriggerPlacement> UpdateAsync(
        ProjectRoot root, string id, TriggerForm form, CancellationToken cancellationToken = default)
    {
        // Read once before the edit, so the armed instant does not depend on how long the edit
        // waits for its lock.
        var now = Now;
        return this.ChangeOneAsync(root, id, current => form.ApplyTo(current, now), cancellationToken);
    }

    /// <summary>
    /// Switches the trigger under <paramref name="id"/> on or off.
    /// </summary>
    /// <param name="root">The project's persistence root.</param>
    /// <param name="id">The trigger's id.</param>
    /// <param name="enabled">The trigger's new state.</param>
    /// <param name="cancellationToken">Bounds the edit's atomic read-modify-write.</param>
    /// <returns>The edit's outcome.</returns>
    public Task<TriggerPlacement> SetEnabledAsync(
        ProjectRoot root, string id, bool enabled, CancellationToken cancellationToken = default) =>
        this.ChangeOneAsync(root, id, trigger => trigger.WithEnabled(enabled), cancellationToken);

    /// <summary>
    /// Removes the trigger under <paramref name="id"/> — disabled or not.
    /// </summary>
    /// <param name="root">The project's persistence root.</param>
    /// <param name="id">The trigger's id.</param>
    /// <param name="cancellationToken">Bounds the edit's atomic read-modify-write.</param>
    /// <returns>The edit's outcome.</returns>
    public async Task<TriggerPlacement> RemoveAsync(
        ProjectRoot root, string id, CancellationToken cancellationToken = default)
    {
        // Set inside the edit delegate and read after it; the edit port runs the delegate before
        // EditAsync completes.
        var found = false;
        var placement = await this.edits.EditAsync(root, all =>
        {
            // Computed from the same snapshot the edit filters, so "not found" reflects what was
            // actually stored.
            found = all.Any(t => IsTrigger(t, id));
            return [.. all.Where(t => !IsTrigger(t, id))];
        }, cancellationToken).ConfigureAwait(false);
        // The edit has already been written when no id matched; the refusal is raised afterwards,
        // with the configuration unchanged in content.
        if (!found)
        {
            throw NotFound(id);
        }

        return placement;
    }

    /// <summary>
    /// The one-trigger edit's shared shape — change the addressed trigger within one edit of the whole
    /// configuration, refusing when no trigger has the id.
    /// </summary>
    private async Task<TriggerPlacement> ChangeOneAsync(
        ProjectRoot root, string id, Func<Trigger, Trigger> change, CancellationToken cancellationToken)
    {
        // Same pattern as removal: the flag is captured by the delegate and only meaningful once
        // the edit has finished.
        var found = false;
        var placement = await this.edits.EditAsync(root, all =>
        {
            found = all.Any(t => IsTrigger(t, id));
            // Every trigger with the id is changed; order and all other triggers are kept as they
            // were.
            return [.. all.Select(t => IsTrigger(t, id) ? change(t) : t)];
        }, cancellationToken).ConfigureAwait(false);
        if (!found)
        {
            throw NotFound(id);
        }

        return placement;
    }

    /// <summary>
    /// Ids match exactly, case included.
    /// </summary>
    private static bool IsTrigger(Trigger trigger, string id) => string.Equals(trigger.Id, id, StringComparison.Ordinal);

    /// <summary>
    /// The message points the caller to listing, since ids are not derived from the target or type.
    /// </summary>
    private static ProjectOperationException NotFound(string id) => ProjectOperationException.Refused(
        ProjectRefusal.NotFound, $"The project has no trigger '{id}'. List the triggers to see their ids.");
}
