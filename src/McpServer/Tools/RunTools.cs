using System.ComponentModel;
using System.Text.Json;

using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Projects.Runs;
using BridaVan.TestCenter.Domain;

using ModelContextProtocol.Server;

namespace BridaVan.McpServer.Tools;
using McpServer = ModelContextProtocol.Server.McpServer;

/// <summary>The steps of one run's record (<c>steps.jsonl</c>), from one step on.</summary>
public sealed record RunSteps(IReadOnlyList<JsonElement> Steps, int From, int? Total)
{
    /// <summary>The steps as the run wrote them: <paramref name="steps"/> are lines of JSON <c>steps.jsonl</c> holds, one per element.</summary>
    public static RunSteps Of(IEnumerable<string> steps, int from, int? total)
    {
        // Clone is needed because each JsonDocument is never disposed and its RootElement would be
        // tied to pooled buffers; the clone owns its data. A line that is not valid JSON throws
        // JsonException and fails the whole list, and an empty or whitespace line fails the same
        // way, so blank lines must be dropped before the call.
        IReadOnlyList<JsonElement> parsed = [.. steps.Select(step => JsonDocument.Parse(step).RootElement.Clone())];
        // From and Total pass through unchecked, so Steps.Count need not equal Total minus From; a
        // caller reading one page of three steps from step 10 of 40 gets From 10, Total 40, three
        // elements.
        return new RunSteps(parsed, from, total);
    }
}

/// <summary>One run's folder, start and result counts.</summary>
public sealed record RunEntry(
    string RunFolder,
    DateTimeOffset? StartedAt,
    int Passed,
    int Failed,
    int Broken,
    int Warnings,
    int Skipped,
    int Unclear,
    int Blocked)
{
    /// <summary>The entry of <paramref name="stats"/>.</summary>
    public static RunEntry Of(RunStats stats) => new(
        stats.Folder,
        stats.Timestamp,
        stats.Passed,
        stats.Failed,
        stats.Broken,
        stats.Warnings,
        stats.Skipped,
        stats.Unclear,
        stats.Blocked);
}

/// <summary>One run's state in the run service: its status, folder, message, next step and result.</summary>
public sealed record RunState(
    string RunId,
    string Status,
    string RunFolder,
    string Message,
    int? NextStep,
    RunEntry Result);

/// <summary>One trigger wire of a project: what it reacts to, what it starts.</summary>
public sealed record TriggerEntry(
    string Id,
    string Type,
    string Target,
    bool Enabled,
    string Device,
    string When);

/// <summary>
/// Runs of the run service: one run per device, each showing the source MCP and
/// the client's name.
/// </summary>
[McpServerToolType]
public sealed class RunTools(ProjectRuns runs)
{
    /// <summary>
    /// Starts a test plan, or a test or folder, in the run service: one run per
    /// device of the plan, or, without the <paramref name="plan"/> parameter, one
    /// run of <paramref name="target"/> per device of <paramref name="devices"/>
    /// (their ids, from <c>list_devices</c>).
    ///
    /// Returns at once with each run's id; <c>get_run</c> follows it.
    /// </summary>
    [McpServerTool(Name = "start_run", Destructive = true), Description(
        "Starts a test plan, or a test or folder, in BridaVan's run service: one run per " +
        "device. It returns at once with each run's id; follow a run with " +
        "get_run. The run shows the source MCP and your client's name, and goes " +
        "on when your session ends.")]
    public Task<RunStart> StartRunAsync(
        McpServer server,
        [Description("The project's folder path.")] string project,
        [Description("The plan to run, by name; empty to run target.")] string plan = "",
        [Description("The test or folder to run, relative to the project, such as tests/login.md; for a run without a plan.")] string target = "",
        [Description("The ids of the devices to run on, from list_devices; empty runs a plan on its own devices.")] string[]? devices = null,
        CancellationToken cancellationToken = default)
        => runs.StartRunsAsync(
            ProjectFolders.Existing(project),
            plan.Length > 0 ? plan : null,
            target.Length > 0 ? target : null,
            devices ?? [],
            server.ClientInfo?.Name,
            cancellationToken);

    /// <summary>Stops a run of the run service.</summary>
    [McpServerTool(Name = "cancel_run", Destructive = true), Description(
        "Stops a run of the run service, queued or running, started by you or " +
        "anyone else.")]
    public async Task<string> CancelRunAsync(
        [Description("The run's id, from start_run or get_run.")] string run_id,
        CancellationToken cancellationToken)
    {
        // The run service is only asked to stop the run; this returns once the request is sent, so
        // the run may still show running in get_run for a while.
        await runs.CancelAsync(run_id, cancellationToken);
        // The text reports the request, not the outcome, since nothing here waits for the run to
        // end.
        return $"Asked the run service to stop run {run_id}.";
    }
}
