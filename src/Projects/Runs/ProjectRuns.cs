using System.Text.Json;
using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Persistence;
using BridaVan.Projects.Plans;
using BridaVan.Projects.Ports;
using BridaVan.TestCenter.Domain;
using File = System.IO.File;

namespace BridaVan.Projects.Runs;

/// <summary>
/// The runs a start began, one handle per device, and what was skipped along the way.
/// </summary>
/// <param name="Runs">The started run on each device, in the given device order.</param>
/// <param name="Warnings">The things skipped along the way, one sentence each.</param>
public sealed record RunStart(IReadOnlyList<RunHandle> Runs, IReadOnlyList<string> Warnings);

/// <summary>The project's runs: listing, starting, watching and deleting them.</summary>
public sealed class ProjectRuns
{
    private readonly IRunExecution execution;
    private readonly IDeviceCatalog catalog;

    /// <summary>Creates the project's runs work over the runs and the device catalog.</summary>
    /// <param name="execution">The project's run execution.</param>
    /// <param name="catalog">The project's device catalog.</param>
    public ProjectRuns(IRunExecution execution, IDeviceCatalog catalog)
    {
        this.execution = execution;
        this.catalog = catalog;
    }

    /// <summary>The project's runs, in the reverse of the history's order.</summary>
    /// <param name="root">The project's root.</param>
    public static IReadOnlyList<RunStats> List(ProjectRoot root) =>
        [.. RunHistory.Collect(root.Path).AsEnumerable().Reverse()];

    /// <summary>
    /// One run and its identity: <paramref name="runFolder"/> is the run's name, or any
    /// path whose last segment names it.
    /// </summary>
    /// <param name="root">The project's root.</param>
    /// <param name="runFolder">The run's name, or a path ending in it.</param>
    /// <exception cref="ProjectOperationException">
    /// <see cref="ProjectRefusal.NotFound"/> when the folder has no run.
    /// </exception>
    public static (RunStats Stats, RunMeta? Meta) Get(ProjectRoot root, string runFolder)
    {
        // Only the last segment of the normalized input is kept, so "x/y/run1" and "run1" both
        // look up agent_workspace/run1 and never reach any other folder.
        var name = Path.GetFileName(Node.NormalizePath(runFolder));
        var folder = root.Under(Path.Combine("agent_workspace", name));
        // A name that comes out empty is refused here rather than resolving to agent_workspace
        // itself.
        if (name.Length > 0 && RunFolder.ParseRun(folder) is { } stats)
        {
            return (stats, RunFolder.ReadRunMeta(folder));
        }

        throw ProjectOperationException.Refused(
            ProjectRefusal.NotFound,
            $"The project has no run '{runFolder}'.");
    }

    /// <summary>
    /// Deletes the run's folder, refusing while the run has not ended.
    /// </summary>
    /// <param name="root">The project's root.</param>
    /// <param name="runFolder">The run's name, or a path ending in it.</param>
    /// <exception cref="ProjectOperationException">
    /// <see cref="ProjectRefusal.NotFound"/> when the folder has no run;
    /// <see cref="ProjectRefusal.RunInProgress"/> when the run has not ended.
    /// </exception>
    public async Task DeleteRunAsync(
        ProjectRoot root,
        string runFolder,
        CancellationToken cancellationToken = default)
    {
        await CheckDeleteAsync(root, runFolder, cancellationToken).ConfigureAwait(false);
        // DeleteRunFolder resolves the run again through Get, so a run that vanished since the
        // check is refused as NotFound.
        DeleteRunFolder(root, runFolder);
    }

    /// <summary>
    /// Checks whether <see cref="DeleteRunAsync"/> may delete the run, without deleting,
    /// refusing while the run has not ended.
    /// </summary>
    /// <param name="root">The project's root.</param>
    /// <param name="runFolder">The run's name, or a path ending in it.</param>
    /// <returns>The run's folder name.</returns>
    public async Task<string> CheckDeleteAsync(
        ProjectRoot root,
        string runFolder,
        CancellationToken cancellationToken = default)
    {
        var (stats, _) = Get(root, runFolder);
        // A run the execution still holds is refused, so a live run's folder is never removed by
        // this path.
        if (await execution.HoldsAsync(root, stats.Folder, cancellationToken).ConfigureAwait(false))
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.RunInProgress,
                $"The run {stats.Folder} has not ended. Wait for it, or stop it with "
                    + $"cancel_run, then delete it.");
        }

        return stats.Folder;
    }

    /// <summary>
    /// Deletes the run's folder without checking whether the run has ended.
    /// </summary>
    /// <param name="root">The project's root.</param>
    /// <param name="runFolder">The run's name, or a path ending in it.</param>
    /// <exception cref="ProjectOperationException">
    /// <see cref="ProjectRefusal.NotFound"/> when the folder has no run.
    /// </exception>
    public static void DeleteRunFolder(ProjectRoot root, string runFolder)
    {
        var (stats, _) = Get(root, runFolder);
        ProjectFileStore.Remove(stats.FullPath, $"agent_workspace/{stats.Folder}");
    }

    /// <summary>
    /// The run's recorded conversation from <paramref name="fromStep"/> (one step is one
    /// message; the first is 0), <paramref name="screenshots"/> as they were taken or with
    /// every picture left out.
    /// </summary>
    /// <param name="root">The project's root.</param>
    /// <param name="runFolder">The run's name, or a path ending in it.</param>
    /// <param name="fromStep">The first step returned.</param>
    /// <param name="count">The most steps returned.</param>
    /// <param name="screenshots">True to take the screenshots up; false to leave them out.</param>
    public static (IReadOnlyList<string> Steps, int Total) Steps(
        ProjectRoot root,
        string runFolder,
        int fromStep,
        int count,
        bool screenshots)
    {
        var (stats, _) = Get(root, runFolder);
        var transcript = Path.Combine(stats.FullPath, "conversation.json");
        if (!File.Exists(transcript))
        {
            // A run with no transcript yet is answered as zero steps rather than refused.
            return (Array.Empty<string>(), 0);
        }

        // A transcript whose top level is not an array reads as no messages, giving no steps and a
        // total of 0.
        var messages = (JsonNode.Parse(SharedFile.ReadAllText(transcript)) as JsonArray) ?? [];
        // Negative values are clamped to 0. A start past the end yields an empty page; for example
        // 10 messages from step 8 with count 5 return steps 8 and 9.
        var steps = messages.Skip(Math.Max(0, fromStep))
            .Take(Math.Max(0, count))
            .Select(message => ForAgent(message, screenshots)?.ToJsonString() ?? "null")
            .ToList();
        // Total counts every message in the transcript, not only the returned page, so callers can
        // page on.
        return (steps, messages.Count);
    }

    // A copy of a message's JSON for an agent: thinking signatures removed, and image
    // sources replaced by an "omitted" mark unless screenshots are wanted.
    private static JsonNode? ForAgent(JsonNode? node, bool screenshots)
    {
        // Mark edits the tree in place, so it works on a deep copy and the caller's node stays as
        // it was.
        var json = node?.DeepClone();
        Mark(json);
        return json;

        void Mark(JsonNode? part)
        {
            if (part is JsonObject obj)
            {
                // An image block is checked before the thinking case and is not descended into
                // once its source is gone.
                if (!screenshots && (string?)obj["type"] == "image")
                {
                    obj.Remove("source");
                    obj["omitted"] = true;
                    return;
                }

                if ((string?)obj["type"] == "thinking")
                {
                    obj.Remove("signature");
                    return;
                }

                // The loop walks a snapshot of the object's pairs, so edits Mark makes below do
                // not disturb the enumeration.
                foreach (var (_, value) in obj.ToList())
                {
                    Mark(value);
                }
            }
            else if (part is JsonArray array)
            {
                foreach (var item in array)
                {
                    Mark(item);
                }
            }
        }
    }

    /// <summary>
    /// The project's devices right now, free or with why not.
    /// </summary>
    /// <param name="root">The project's root.</param>
    public Task<IReadOnlyList<DeviceAvailability>> DevicesAsync(
        ProjectRoot root,
        CancellationToken cancellationToken = default) =>
        catalog.ListAsync(root, cancellationToken);

    /// <summary>
    /// Starts one run per device, either of <paramref name="plan"/> (its devices when none
    /// are given) or of <paramref name="target"/>, a test or folder of the project.
    /// </summary>
    /// <remarks>
    /// Tests with unsaved changes in BridaVan Desktop and unknown devices become the result's
    /// warnings. A busy device refuses the whole start; no known device at all refuses it
    /// too.
    /// </remarks>
    public async Task<RunStart> StartRunsAsync(
        ProjectRoot root,
        string? plan,
        string? target,
        IReadOnlyList<string> devices,
        string sourceDetail,
        CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        string runTarget;
        IReadOnlyList<string> deviceIds, unsaved;
        // A plan takes precedence when both are given. Without a plan, the target is assumed to be
        // non-null.
        if (!string.IsNullOrEmpty(plan))
        {
            (runTarget, deviceIds, unsaved) = PlanStart(root, plan, devices);
        }
        else
        {
            (runTarget, deviceIds, unsaved) = TargetStart(root, target!, devices);
        }

        // Paths are made relative to the root with forward slashes; for example root C:\p and test
        // C:\p\tests\a.json give "tests/a.json".
        warnings.AddRange(unsaved.Select(test => $"{Path.GetRelativePath(root.Path, test).Replace('\\', '/')} has unsaved changes in BridaVan Desktop; the run uses the saved file."));

        var available = await catalog.ListAsync(root, cancellationToken).ConfigureAwait(false);
        // Lookups are ordinal and case-sensitive, so "Pixel" and "pixel" are different ids.
        // ToDictionary throws if the catalog lists one id twice.
        var known = available.ToDictionary(d => d.Id, StringComparer.Ordinal);
        warnings.AddRange(deviceIds
            .Where(id => !known.ContainsKey(id))
            .Select(id => $"The project has no device '{id}'; skipped. List the devices to see their ids."));
        // The given order is kept, and an id given twice starts two runs on that device.
        var picked = deviceIds.Where(known.ContainsKey).Select(id => known[id]).ToList();

        // No run starts while any picked device is busy.
        if (picked.FirstOrDefault(d => d.BusyReason is not null) is { } busy)
        {
            // The busy check comes before any start, so a refusal never leaves some runs started
            // and others not.
            throw ProjectOperationException.Refused(
                ProjectRefusal.DeviceBusy,
                $"{busy.Name} is busy: {busy.BusyReason} No run started. Start it again when the device is free.");
        }

        var runs = new List<RunHandle>();
        foreach (var device in picked)
        {
            runs.Add(
                await execution.StartAsync(
                        root,
                        new ProjectRunOrder(runTarget, plan, device.Id, sourceDetail),
                        cancellationToken)
                    .ConfigureAwait(false));
        }

        // Each start adds exactly one handle, so this is empty only when no given id was known,
        // including a plan with no devices and none given.
        if (runs.Count <= 0)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                $"No run started: none of the devices {string.Join(", ", deviceIds)} exists in the project. List the devices to see their ids.");
        }

        return new RunStart(runs, warnings);
    }

    // The plan run's target and devices (the plan's ones where none given), and the
    // plan's tests with unsaved changes.
    private static (string Target, IReadOnlyList<string> Devices, IReadOnlyList<string>
        Unsaved) PlanStart(ProjectRoot root, string plan, IReadOnlyList<string> devices)
    {
        TestPlan read;
        try
        {
            read = PlanService.Read(root, plan);
        }
        catch (TestPlanException error)
        {
            // An unreadable or missing plan surfaces as NotFound, carrying the plan error's
            // message.
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                error.Message);
        }

        // A plan run targets the whole tests path. Devices given by the caller replace the plan's
        // own list rather than adding to it.
        return (ProjectConfig.ReadTestsPath(root.Path),
            devices.Count > 0 ? devices : read.Devices,
            PlanService.UnsavedTests(root, plan));
    }

    // The run's target as a normalized project path that must exist, with the given
    // devices (at least one); the target itself listed as unsaved when an unsaved copy
    // lies beside it.
    private static (string Target, IReadOnlyList<string> Devices, IReadOnlyList<string>
        Unsaved) TargetStart(ProjectRoot root, string target, IReadOnlyList<string> devices)
    {
        var path = Node.NormalizePath(target);
        var absolute = root.Under(path);
        // An empty path is refused even though the root itself exists.
        if (path.Length <= 0 || (!File.Exists(absolute) && !Directory.Exists(absolute)))
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                $"'{target}' is no test or folder of the project.");
        }

        // Unlike a plan, a single test or folder has no device list of its own to fall back on.
        if (devices.Count <= 0)
        {
            throw ProjectOperationException.Refused(
                ProjectRefusal.NotFound,
                "A test runs on a device: name one from list_devices.");
        }

        // An unsaved copy is a sibling named "<target>.unsaved"; for example tests/a.json is
        // flagged when tests/a.json.unsaved exists. The check is made for folders as well as
        // files.
        IReadOnlyList<string> unsaved = File.Exists(absolute + ".unsaved")
            ? [absolute]
            : [];
        return (path, devices, unsaved);
    }

    /// <summary>Starts a run over the given order.</summary>
    /// <param name="root">The project's root.</param>
    public Task<RunHandle> StartAsync(
        ProjectRoot root,
        ProjectRunOrder order,
        CancellationToken cancellationToken = default) =>
        execution.StartAsync(root, order, cancellationToken);

    /// <summary>Stops the run.</summary>
    /// <param name="runId">The run's identity.</param>
    public Task CancelAsync(string runId, CancellationToken cancellationToken = default) =>
        execution.CancelAsync(runId, cancellationToken);

    /// <summary>The run's live answer, asked from step 0 with a count of 0.</summary>
    /// <param name="runId">The run's identity.</param>
    public Task<RunLive> LiveAsync(string runId, CancellationToken cancellationToken = default) =>
        execution.LiveAsync(runId, 0, 0, cancellationToken);

    /// <summary>
    /// The run's live answer for an agent from <paramref name="fromStep"/>, each step's
    /// thinking signatures removed and its screenshots kept only when
    /// <paramref name="screenshots"/> is set; null when the run is unknown.
    /// </summary>
    /// <param name="runId">The run's identity.</param>
    /// <param name="fromStep">The first step.</param>
    /// <param name="count">The most steps.</param>
    /// <param name="screenshots">True to take the screenshots up; false to leave them out.</param>
    public async Task<RunLive?> LiveStepsAsync(
        string runId,
        int fromStep,
        int count,
        bool screenshots,
        CancellationToken cancellationToken = default)
    {
        var live = await execution.LiveAsync(runId, fromStep, count, cancellationToken).ConfigureAwait(false);
        // An unknown run is reported by the execution as null, and that null is passed on
        // unchanged.
        return live is null
            ? null
            : live with { Steps = [.. live.Steps.Select(s => ForAgent(JsonNode.Parse(s), screenshots)?.ToJsonString() ?? "null")] };
    }
}
