using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// One test run as a queue holds it: what was asked for (<see cref="Request"/>), where it stands (<see cref="Status"/>),
/// its conversation (<see cref="Log"/>) and, once it has ended, how. Every change of state raises <see cref="Changed"/>;
/// an end is taken once, later ends are ignored.
/// </summary>
public sealed class Run
{
    private readonly Lock _gate = new();
    private readonly TaskCompletionSource _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Run(RunRequest request, string runId, string projectRoot, string agentWorkspace)
    {
        Request = request;
        RunId = runId;
        ProjectRoot = projectRoot;
        AgentWorkspace = agentWorkspace;
        StartedAt = DateTimeOffset.Now;
    }

    public string RunId { get; }
    public string ProjectRoot { get; }

    /// <summary>The run's own folder, where its artifacts go.</summary>
    public string AgentWorkspace { get; }

    /// <summary>What was asked for; the dispatch completes it from the project before the run is driven.</summary>
    public RunRequest Request { get; set; }

    public string Target => Request.Tests.Target;
    public string? Plan => Request.Tests.Plan;
    public IReadOnlyList<string>? SelectedTestFiles => Request.Tests.SelectedTestFiles;
    public string ProfileId => Request.Surface.Device.Id;
    public string ProfileName => Request.Surface.Device.Name;
    public string? Label => Request.Label;
    public RunSource Source => Request.Origin.Source;
    public string? SourceDetail => Request.Origin.Detail;

    /// <summary>The run's conversation, row by row.</summary>
    public RunLogger Log { get; } = new();

    public RunStatus Status { get; private set; } = RunStatus.Pending;

    /// <summary>When the run was filed.</summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>When its tests started, or <c>null</c> before.</summary>
    public DateTimeOffset? ExecutionStartedAt { get; private set; }

    public DateTimeOffset? EndedAt { get; private set; }

    /// <summary>Whether it passed; <c>null</c> until it ended with a verdict.</summary>
    public bool? Success { get; private set; }

    /// <summary>The line its end is told with.</summary>
    public string? ResultMessage { get; private set; }

    /// <summary>What stopped the run short, when anything did.</summary>
    public string? Failure { get; set; }

    /// <summary>Whether the run ended as a system failure rather than a test that did not pass.</summary>
    public bool IsError { get; private set; }

    /// <summary>What the run folder held at its end.</summary>
    public RunStats? Summary { get; set; }

    public RunProvenance? Provenance { get; set; }
    public RunGuidanceProvenance? GuidanceProvenance { get; set; }

    /// <summary>The labels of the tests the run plans, as the report names them.</summary>
    public IReadOnlyList<string>? PlannedTests { get; private set; }

    /// <summary>The files of those tests, relative to the project root.</summary>
    public IReadOnlyList<string>? PlannedTestFiles { get; private set; }

    /// <summary>Why the run waits in the queue, while it does.</summary>
    public string? QueuedReason { get; private set; }

    /// <summary>Whether a stop has been asked for.</summary>
    public bool CancelRequested { get; private set; }

    public bool IsEnded => Status is RunStatus.Completed or RunStatus.Failed or RunStatus.Rejected
        or RunStatus.Canceled or RunStatus.Skipped;

    /// <summary>Completes when the run has ended, however it ended.</summary>
    public Task Completion => _completion.Task;

    /// <summary>Raised after every change of the run's state.</summary>
    public event Action? Changed;

    /// <summary>The conversation so far.</summary>
    public IReadOnlyList<ChatMessage> GetMessages() => Log.Buffer.Snapshot();

    public void SetPlannedTests(IReadOnlyList<string> testFiles)
    {
        var (labels, files) = Engine.PlannedTests.Describe(ProjectRoot, testFiles);
        PlannedTests = labels;
        PlannedTestFiles = files;
        Raise();
    }

    /// <summary>Parks the run in the queue with the reason it waits.</summary>
    public void MarkQueued(string reason) => Move(() =>
    {
        if (IsEnded) return false;
        Status = RunStatus.Queued;
        QueuedReason = reason;
        return true;
    });

    public void MarkStarting() => Move(() =>
    {
        if (IsEnded) return false;
        Status = RunStatus.Starting;
        QueuedReason = null;
        return true;
    });

    public void MarkRunning() => Move(() =>
    {
        if (IsEnded) return false;
        Status = RunStatus.Running;
        QueuedReason = null;
        ExecutionStartedAt ??= DateTimeOffset.Now;
        return true;
    });

    /// <summary>Ends the run with its verdict; <paramref name="isError"/> marks a run that broke rather than failed.</summary>
    public void Complete(bool success, string message, bool isError = false) =>
        End(isError ? RunStatus.Failed : RunStatus.Completed, success, message, isError);

    public void MarkCanceled(string message) => End(RunStatus.Canceled, null, message, false);

    /// <summary>Ends a run that was refused before it ran.</summary>
    public void Reject(string reason)
    {
        Failure ??= reason;
        End(RunStatus.Rejected, false, reason, true);
    }

    /// <summary>Ends a run that gave up waiting, without running.</summary>
    public void Skip(string reason) => End(RunStatus.Skipped, null, reason, false);

    public void RequestCancel() => Move(() =>
    {
        if (IsEnded || CancelRequested) return false;
        CancelRequested = true;
        return true;
    });

    /// <summary>Takes over what another process reports of this run (the run host's listing).</summary>
    public void ApplyRemote(RunStatus status, DateTimeOffset? executionStartedAt, DateTimeOffset? endedAt, bool? success,
        string? resultMessage, string? failure)
    {
        var ended = false;
        Move(() =>
        {
            if (IsEnded) return false;
            var changed = Status != status || ExecutionStartedAt != executionStartedAt || Success != success
                || ResultMessage != resultMessage;
            Status = status;
            ExecutionStartedAt = executionStartedAt ?? ExecutionStartedAt;
            QueuedReason = status == RunStatus.Queued ? QueuedReason : null;
            Success = success;
            ResultMessage = resultMessage;
            if (failure is not null) Failure = failure;
            if (IsEnded)
            {
                EndedAt = endedAt ?? DateTimeOffset.Now;
                IsError = status is RunStatus.Failed or RunStatus.Rejected;
                ended = true;
            }
            return changed || ended;
        });
        if (ended) _completion.TrySetResult();
    }

    private void End(RunStatus status, bool? success, string message, bool isError)
    {
        var ended = false;
        Move(() =>
        {
            if (IsEnded) return false;
            Status = status;
            Success = success;
            ResultMessage = message;
            IsError = isError;
            QueuedReason = null;
            EndedAt = DateTimeOffset.Now;
            ended = true;
            return true;
        });
        if (ended) _completion.TrySetResult();
    }

    private void Move(Func<bool> change)
    {
        bool changed;
        using (_gate.EnterScope()) changed = change();
        if (changed) Raise();
    }

    private void Raise() => Changed?.Invoke();
}
