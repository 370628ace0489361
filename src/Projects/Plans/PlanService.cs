using BridaVan.Operations.Run.Engine;
using BridaVan.Persistence;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;
using BridaVan.TestCenter.Services;

namespace BridaVan.Projects.Plans;

/// <summary>
///     Test plans, with the project's write guard around their writes and the
///     <see cref="ITriggerEdits" /> port keeping triggers that run them in step.
/// </summary>
public sealed class PlanService
{
    private readonly ITriggerEdits triggers;
    public const string PlansFolder = "plans";

    private const string PlanTriggerKind = "plan";

    public PlanService(ITriggerEdits triggers) => this.triggers = triggers;

    public static string DirectoryOf(ProjectRoot root) => root.Under(PlansFolder);

    /// <summary>The stored reference form — forward slashes, so triggers stored there read on
    /// Windows too.</summary>
    public static string RelativePathOf(string stem) => $"{PlansFolder}/{stem}.yaml";

    public static IReadOnlyList<string> Stems(ProjectRoot root) => TestPlan.AvailableStems(DirectoryOf(root));

    public static TestPlan Read(ProjectRoot root, string stem) => TestPlan.LoadByStem(DirectoryOf(root), stem);

    /// <summary>
    ///     Whether saving <paramref name="oldStem" /> as <paramref name="newStem" /> would clobber
    ///     an existing different plan. A case-only rename (<c>Smoke</c> → <c>SMOKE</c>) is not a
    ///     clash: NTFS resolves both to the same file, and overwriting it is the whole point.
    /// </summary>
    public static bool NameTaken(ProjectRoot root, string? oldStem, string newStem) =>
        !string.Equals(oldStem, newStem, StringComparison.OrdinalIgnoreCase) &&
        TestPlan.Exists(DirectoryOf(root), newStem);

    /// <summary>
    ///     Writes <paramref name="plan" /> over stem <paramref name="oldStem" /> —
    ///     under the project's write guard — then, when the stem changes, renames the
    ///     file and re-points any trigger that named the old stem. <paramref name="expected" />
    ///     is the revision the caller opened it at.
    /// </summary>
    public async Task SaveAsync(ProjectRoot root, string? oldStem, string stem, TestPlan plan, Revision? expected = null, CancellationToken cancellationToken = default)
    {
        // Everything that reads or writes the plan file happens inside this guard, so the clash
        // check, the revision check and the write cannot be split apart by another writer. The
        // rename and the trigger edit happen after the guard is released.
        using (await ProjectFileStore.HoldWritesAsync(root, cancellationToken).ConfigureAwait(false))
        {
            // Checked before the revision so that a save onto a name that is already taken is
            // refused, even when the caller's revision is stale.
            if (NameTaken(root, oldStem, stem))
                throw ProjectOperationException.Refused(ProjectRefusal.NameTaken, $"A plan named '{stem}' already exists.");
            // A null expected revision or a new plan (oldStem null) skips this check. An
            // unreadable file reports a null revision, which never matches a supplied one, so that
            // case is refused.
            if (expected is not null && oldStem is not null && RevisionOf(root, oldStem) != expected)
                throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead, $"The plan '{oldStem}' changed on disk since it was opened.");
            Directory.CreateDirectory(DirectoryOf(root));
            // A new plan is saved over its own stem.
            plan.Save(TestPlan.PathFor(DirectoryOf(root), oldStem ?? stem));
        }
        // Ordinal comparison on purpose: a case-only rename such as Smoke to SMOKE still goes
        // through File.Move and updates the triggers, even though NameTaken let it through.
        if (oldStem is not null && oldStem != stem)
            await RenameAsync(root, oldStem, stem, cancellationToken);
    }

    /// <summary>
    ///     The stored plan's revision, or null when there is none — nothing on disk
    ///     yet, or the file cannot be read.
    /// </summary>
    public static Revision? RevisionOf(ProjectRoot root, string stem)
    {
        var path = TestPlan.PathFor(DirectoryOf(root), stem);
        try
        {
            // The revision is computed from the raw bytes on disk, so any byte change moves it,
            // even one that parses to the same plan.
            return File.Exists(path) ? Revision.Of(File.ReadAllBytes(path)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    ///     Deletes the plan and evicts every trigger that ran it. A caller that
    ///     supplies <paramref name="expected" /> gets the go/no-go checkpoint: the
    ///     operation evaluates it under the write guard and refuses to delete when the
    ///     file's revision has moved on, so a plan saved since the read is not silently
    ///     erased.
    /// </summary>
    public async Task DeleteAsync(ProjectRoot root, string stem, Revision? expected = null, CancellationToken cancellationToken = default)
    {
        // Computed outside the guard because it reads no state. A missing file is not an error, so
        // deleting twice only repeats the trigger cleanup.
        var path = TestPlan.PathFor(DirectoryOf(root), stem);
        using (await ProjectFileStore.HoldWritesAsync(root, cancellationToken).ConfigureAwait(false))
        {
            if (expected is not null && RevisionOf(root, stem) != expected)
                throw ProjectOperationException.Refused(ProjectRefusal.ChangedSinceRead, $"The plan '{stem}' changed on disk since it was read. Read it again, then decide.");
            if (File.Exists(path))
                File.Delete(path);
        }
        // Triggers store the forward-slash relative form, so matching is done against that form
        // and not against the absolute path.
        var target = RelativePathOf(stem);
        // Runs only after the file is gone and the guard is released. If it fails, the plan is
        // deleted but its triggers remain.
        await triggers.EditAsync(root, all => [.. all.Where(t => !Runs(t, target))], cancellationToken);
    }

    /// <summary>The plan's tests that have unsaved edits on disk — the ones a
    /// reload would lose.</summary>
    public static IReadOnlyList<string> UnsavedTests(ProjectRoot root, string stem)
    {
        try
        {
            // Any IO failure while reading or expanding the plan gives an empty list, which looks
            // the same as a plan with no pending edits.
            return
            [
                .. Read(root, stem).Expand(root.Path).TestFiles
                    .Where(p => File.Exists(p + ".unsaved"))
            ];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Writes each test's unsaved edits over the test and drops them.</summary>
    public static async Task SaveDraftsAsync(IEnumerable<string> testPaths, CancellationToken cancellationToken = default)
    {
        foreach (var testPath in testPaths)
        {
            var draft = testPath + ".unsaved";
            try
            {
                if (File.Exists(draft))
                {
                    // The draft is deleted only after the atomic write succeeds. A failure at any
                    // point leaves the draft in place and moves on to the next test without
                    // reporting it.
                    var text = await File.ReadAllTextAsync(draft, cancellationToken);
                    await BridaVan.Shared.IO.AtomicFile.WriteAllTextAsync(testPath, text, cancellationToken);
                    File.Delete(draft);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private async Task RenameAsync(ProjectRoot root, string oldStem, string newStem, CancellationToken cancellationToken)
    {
        // File.Move throws if the new name already exists with different casing rules. Because the
        // triggers are edited afterwards, a failed move leaves them untouched.
        File.Move(TestPlan.PathFor(DirectoryOf(root), oldStem), TestPlan.PathFor(DirectoryOf(root), newStem));
        var oldTarget = RelativePathOf(oldStem);
        var newTarget = RelativePathOf(newStem);
        await triggers.EditAsync(root, all =>
        [
            .. all.Select(t => Runs(t, oldTarget) ? t with { TargetPath = newTarget } : t)
        ], cancellationToken);
    }

    /// <summary>
    /// The kind must be "plan" and the path is compared case-insensitively, so a trigger stored as
    /// Plans/X.yaml still matches plans/x.yaml.
    /// </summary>
    private static bool Runs(Trigger trigger, string planTarget) => trigger.Kind == PlanTriggerKind &&
                                                                    string.Equals(trigger.TargetPath, planTarget, StringComparison.OrdinalIgnoreCase);
}
