using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// Snapshot of one live run held by the run host.
/// </summary>
/// <param name="RunId">Run identifier.</param>
/// <param name="ProjectRoot">Project directory the run executes against.</param>
/// <param name="AgentWorkspace">Workspace directory the runner uses.</param>
/// <param name="Target">Target label.</param>
/// <param name="Plan">Plan selection this run was started with.</param>
/// <param name="ProfileId">Profile the run runs under, or <c>null</c>.</param>
/// <param name="ProfileName">Profile name, or <c>null</c>.</param>
/// <param name="Source">Provenance kind.</param>
/// <param name="SourceDetail">Provenance detail, or <c>null</c>.</param>
/// <param name="Status">Run status.</param>
/// <param name="QueuedReason">Reason the run is queued, or <c>null</c>.</param>
/// <param name="StartedAt">When the run entered the host.</param>
/// <param name="ExecutionStartedAt">When execution started, or <c>null</c>.</param>
/// <param name="EndedAt">Completion time, or <c>null</c>.</param>
/// <param name="ResultMessage">Outcome message, or <c>null</c>.</param>
/// <param name="Success">Run verdict, or <c>null</c>.</param>
/// <param name="Failure">Failure description, or <c>null</c>.</param>
public sealed record HostedRun(
    string RunId,
    string ProjectRoot,
    string AgentWorkspace,
    string Target,
    string Plan,
    string? ProfileId,
    string? ProfileName,
    RunSource Source,
    string? SourceDetail,
    RunStatus Status,
    string? QueuedReason,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExecutionStartedAt,
    DateTimeOffset? EndedAt,
    string? ResultMessage,
    bool? Success = null,
    string? Failure = null);
