using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// The core of a setup: the state machine every setup shares, with the two things that differ - how the
/// prerequisites are read and what acting on them means - left to the derived class.
/// </summary>
public abstract class SetupBase : ISetup
{
    internal static readonly TimeSpan ProgressSampleInterval = TimeSpan.FromMilliseconds(100);

    readonly TimeProvider _clock;

    /// <summary>
    /// Cancelled by the stop operation (<see cref="InvokeOperationAsync"/>);
    /// <see langword="null"/> while nothing is running.
    /// Read and written under <see cref="_gate"/>.
    /// </summary>
    CancellationTokenSource? _runStop;

    /// <inheritdoc />
    public SetupStatus Status { get; private set; } = new SetupStatus.Unchecked();
    readonly Lock _gate = new();

    /// <summary>
    /// Completed while no operation is running.
    /// </summary>
    TaskCompletionSource _idle = Idle();

    /// <param name="purpose">
    /// What the setup is for, one sentence.
    /// </param>
    protected SetupBase(string setupId, string label, TimeProvider? clock = null, string purpose = "")
    {
        SetupId = setupId;
        Label = label;
        Purpose = purpose;

        _clock = clock ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public string SetupId { get; }

    /// <inheritdoc />
    public string Label { get; }

    /// <inheritdoc />
    public string Purpose { get; }

    /// <summary>
    /// Reads the prerequisites the setup is about, each with whether it is fulfilled.
    /// </summary>
    protected abstract Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// A setup with nothing to check, present once it has been re-checked.
    /// </summary>
    public static SetupBase AlwaysPresent(string setupId, string label)
    {
        return new NothingToCheck(setupId, label);
    }

    /// <summary>
    /// Projects read prerequisites onto a status: unsupported when an unfulfilled one is about the platform,
    /// missing when any other is unfulfilled, present otherwise.
    /// </summary>
    public static SetupStatus Project(IReadOnlyList<Prerequisite> prerequisites, string? lastFailure = null)
    {
        // An empty list settles on Present, for example with no prerequisites to read.
        var unfulfilled = prerequisites.Where(p => !p.IsFulfilled).ToList();
        if (unfulfilled.Any(p => p.Kind == PrerequisiteKind.Platform))
            return new SetupStatus.Unsupported(prerequisites);

        if (unfulfilled.Count != 0)
            return new SetupStatus.Missing(prerequisites, lastFailure);

        return new SetupStatus.Present(prerequisites);
    }

    /// <inheritdoc />
    public DateTimeOffset? ObservedAt { get; private set; }

    static TaskCompletionSource Idle()
    {
        // RunContinuationsAsynchronously keeps waiters' continuations off the thread that
        // completes the source, which can be inside the gate's caller.
        var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        idle.SetResult();
        return idle;
    }

    /// <inheritdoc />
    public Task WaitUntilIdleAsync(CancellationToken cancellationToken = default)
    {
        Task idle;
        using (_gate.EnterScope())
            idle = _idle.Task;

        return idle.WaitAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task RecheckAsync(CancellationToken cancellationToken = default)
    {
        // A recheck during a run is skipped; the run settles the status itself once it ends.
        if (Status is SetupStatus.Busy)
            return;

        try
        {
            var prerequisites = await ReadPrerequisitesAsync(cancellationToken);
            // The last failure carries over from a Missing status, so a successful recheck that
            // still finds something missing keeps showing why the last run failed.
            Settle(Project(prerequisites, lastFailure: (Status as SetupStatus.Missing)?.LastFailure));
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The previous prerequisites are kept and only the message changes, since the read
            // gave no new ones.
            Settle(new SetupStatus.Missing(Status.Prerequisites, exception.Message));
        }
    }

    /// <inheritdoc />
    public async Task InvokeOperationAsync(
        SetupOperation operation,
        IProgress<SetupProgress>? progress = null,
        CancellationToken cancellationToken = default
    )
    {
        if (operation.Id == SetupOperation.Stop.Id)
        {
            StopRunning();
            return;
        }

        // An operation counts as offered only when its Id matches one in Operations for the
        // current status; one that is not offered, or that loses the race to a run already in
        // progress, throws.
        var offered = Operations.Any(o => o.Id == operation.Id);
        if (offered && await TryRunExclusiveAsync(operation, (relay, token) => RunAsync(operation, relay, token), progress, cancellationToken))
            return;

        throw new InvalidOperationException($"'{operation.Id}' is not available while {Label} is {Status}.");
    }

    /// <summary>
    /// Cancels the running operation, if any.
    /// </summary>
    void StopRunning()
    {
        CancellationTokenSource? stop;
        using (_gate.EnterScope())
            stop = _runStop;

        try
        {
            stop?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run ended and disposed its source in between.
        }
    }

    /// <summary>
    /// Claims the setup for <paramref name="work"/>, or returns <see langword="false"/> without starting it when
    /// one is already running.
    /// </summary>
    protected async Task<bool> TryRunExclusiveAsync(
        SetupOperation operation,
        Func<IProgress<SetupProgress>, CancellationToken, Task> work,
        IProgress<SetupProgress>? progress,
        CancellationToken cancellationToken
    )
    {
        CancellationTokenSource stop;
        TaskCompletionSource idle;
        using (_gate.EnterScope())
        {
            if (Status is SetupStatus.Busy)
                return false;

            Status = operation.Removes
                ? new SetupStatus.Removing(Status.Prerequisites, operation, null)
                : new SetupStatus.Installing(Status.Prerequisites, operation, null);

            // The run's source is linked to the caller's token, so cancelling either the caller's
            // token or the stop operation cancels the work.
            stop = _runStop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A fresh, uncompleted idle source makes WaitUntilIdleAsync wait for this run; it is
            // completed in EndRun whatever the outcome.
            idle = _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Raised outside the gate, so a handler that reads Status or Operations cannot deadlock
        // with this claim.
        Changed?.Invoke();

        using var relay = new Relay(this, progress);

        try
        {
            await work(relay, stop.Token);

            // Wait until every sampled report has been forwarded before settling, so an observer never reads the
            // settled status ahead of a late progress sample.
            await relay.CompleteAsync();
            await SettleAfterRunAsync(failure: null);
            return true;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            await SettleAfterRunAsync(ex.Message);
            // The failure message is kept on the settled Missing status before the exception is
            // rethrown to the caller.
            throw;
        }
        catch (OperationCanceledException)
        {
            // A cancelled run still re-reads the prerequisites, so a stopped install settles on
            // what is actually there, with no failure recorded.
            await SettleAfterRunAsync(failure: null);
            throw;
        }
        finally
        {
            EndRun(stop, idle);
        }
    }

    async Task SettleAfterRunAsync(string? failure)
    {
        try
        {
            // CancellationToken.None because the run's token may already be cancelled, and the
            // settling read must still happen.
            var prerequisites = await ReadPrerequisitesAsync(CancellationToken.None);
            Settle(Project(prerequisites, lastFailure: failure), endsRun: true);
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The run's own failure takes precedence over the failure of the settling read.
            Settle(new SetupStatus.Missing(Status.Prerequisites, failure ?? exception.Message), endsRun: true);
        }
    }

    /// <summary>
    /// Ends the run's accounting.
    /// Clears the cancel source only if it still belongs to this run, so a newer run's source is not dropped.
    /// </summary>
    void EndRun(CancellationTokenSource stop, TaskCompletionSource idle)
    {
        using (_gate.EnterScope())
        {
            if (ReferenceEquals(_runStop, stop))
                _runStop = null;
        }

        // Disposed outside the gate; StopRunning may still hold this source and catches the
        // ObjectDisposedException that follows.
        stop.Dispose();
        // TrySetResult, because the idle source may already have completed.
        idle.TrySetResult();
    }

    void Settle(SetupStatus status, bool endsRun = false)
    {
        var changed = false;
        using (_gate.EnterScope())
        {
            // An answer that does not end a run must not overwrite the status of the run in progress.
            if (Status is SetupStatus.Busy && !endsRun)
                return;

            // The announcement follows the answer, not IsPresent alone: Missing and Unsupported both read as not
            // present, yet the presentation must be told which one holds.
            changed = !SameAnswer(status, Status) || ObservedAt is null;
            Status = status;
            ObservedAt = _clock.GetUtcNow();
        }

        // Outside the gate, so that handlers reading Operations on this announcement cannot deadlock with it.
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Compares the status kind, the failure text and the prerequisites in order; progress and
    /// operation are not compared.
    /// </summary>
    static bool SameAnswer(SetupStatus left, SetupStatus right) =>
        left.GetType() == right.GetType()
        && (left as SetupStatus.Missing)?.LastFailure == (right as SetupStatus.Missing)?.LastFailure
        && left.Prerequisites.SequenceEqual(right.Prerequisites);

    public event Action? Changed;

    /// <summary>
    /// Every operation the current status offers, in the order the surface gives it.
    /// </summary>
    public IReadOnlyList<SetupOperation> Operations =>
        Status switch
        {
            SetupStatus.Busy => [SetupOperation.Stop],
            SetupStatus.Unchecked => [],
            _ => Offered,
        };

    /// <summary>
    /// The declared operations the current status offers while nothing is running.
    /// </summary>
    protected virtual IReadOnlyList<SetupOperation> Offered => [];

    /// <summary>
    /// Performs a declared operation other than the stop.
    /// </summary>
    protected virtual Task RunAsync(SetupOperation operation, IProgress<SetupProgress> progress, CancellationToken cancellationToken) =>
        throw new NotSupportedException($"'{operation.Id}' is declared, and no dispatch handles it.");

    /// <summary>
    /// A setup with no prerequisites to read.
    /// </summary>
    sealed class NothingToCheck(string setupId, string label) : SetupBase(setupId, label)
    {
        protected override Task<IReadOnlyList<Prerequisite>> ReadPrerequisitesAsync(CancellationToken cancellationToken)
            => Task.FromResult<IReadOnlyList<Prerequisite>>([]);
    }

    /// <summary>
    /// Records each progress report on the running status and forwards the reports, sampled, to the caller's
    /// progress and to the setup's <see cref="Changed"/> subscribers.
    /// </summary>
    sealed class Relay : IProgress<SetupProgress>, IDisposable
    {
        readonly SetupBase _setup;
        readonly IDisposable _subscription;
        /// <summary>
        /// Subject.Synchronize serialises OnNext and OnCompleted, so reports arriving from several
        /// threads reach the sampler one at a time.
        /// </summary>
        readonly ISubject<SetupProgress> _reports = Subject.Synchronize(new Subject<SetupProgress>());
        readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Relay(SetupBase setup, IProgress<SetupProgress>? inner)
        {
            _setup = setup;
            // Sample forwards at most one report per 100 ms window, the latest one; a burst of
            // reports within a window reaches Changed and the caller once.
            _subscription = _reports.Sample(ProgressSampleInterval).Subscribe(
                value =>
                {
                    setup.Changed?.Invoke();
                    inner?.Report(value);
                },
                () => _completed.TrySetResult()
            );
        }

        public void Report(SetupProgress value)
        {
            // The status is updated on every report, not just the sampled ones, so a reader of
            // Status between samples still sees the latest progress.
            using (_setup._gate.EnterScope())
                if (_setup.Status is SetupStatus.Busy busy)
                    _setup.Status = busy with { Progress = value };

            _reports.OnNext(value);
        }

        // Completes the reports and waits until the sampled forwarding has finished.
        public Task CompleteAsync()
        {
            _reports.OnCompleted();
            return _completed.Task;
        }

        public void Dispose() => _subscription.Dispose();
    }
}
