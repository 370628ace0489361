using System.Collections.Concurrent;
using BridaVan.Models;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// Dedupes, coalesces and bounds the execution report writer.
///
/// A job is keyed by workspace plus test name, so a request that arrives while a
/// report for the same test is already waiting resolves to that one.
///
/// Concurrency is bounded and deliberately small: `DefaultConcurrency` workers by
/// default, overridable through the constructor.
///
/// The queue resolves one `IVlmProvider` per job and hands over the writing.
public sealed class ExecutionReportQueue(ExecutionReportWriter writer, Func<ExecutionReportJob, CancellationToken, Task<IVlmProvider>> provider, int concurrency = ExecutionReportQueue.DefaultConcurrency) : IDisposable
{
    public const int DefaultConcurrency = 2;

    private readonly ConcurrentDictionary<string, ExecutionReportState> _progress = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Task<ExecutionReportSidecar?>> _pending = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    /// <summary>
    /// A concurrency of zero or less still yields one slot, so jobs never wait forever.
    /// </summary>
    private readonly SemaphoreSlim _slots = new(Math.Max(1, concurrency));
    private readonly CancellationTokenSource _shutdown = new();
    private bool _disposed;

    /// Fired when a test's report state changes, with the workspace directory and test name.
    public event Action<string, string>? Changed;

    /// The in-flight state of one test's report, or `null` when nothing is pending.
    public ExecutionReportState? ProgressOf(string workspace, string testName) =>
        _progress.TryGetValue(Key(workspace, testName), out var state) ? state : null;

    /// Queues a report and returns the task that completes with what was written.
    ///
    /// Completes with null when the queue was shut down or cancelled.
    public Task<ExecutionReportSidecar?> EnqueueAsync(ExecutionReportJob job)
    {
        // The workspace is normalised to a full path in Key, so two spellings of the same folder
        // coalesce into one job.
        var key = Key(job.Workspace, job.Test);
        Task<ExecutionReportSidecar?> task;
        Task<Task<ExecutionReportSidecar?>> queued;
        lock (_gate)
        {
            if (_pending.TryGetValue(key, out var existing))
            {
                return existing; // coalesce: one model call, one answer for both callers
            }
            // The task is created cold and started only after it is registered, so RunAsync's
            // finally cannot remove the entry before it has been added.
            queued = new Task<Task<ExecutionReportSidecar?>>(() => RunAsync(key, job));
            task = queued.Unwrap();
            _pending[key] = task;
            _progress[key] = ExecutionReportState.Queued;
        }
        // Raised outside the lock so handlers cannot deadlock against the gate or re-enter
        // EnqueueAsync while it is held.
        Changed?.Invoke(job.Workspace, job.Test);
        queued.Start(TaskScheduler.Default);
        return task;
    }

    /// Completes once nothing is queued or running — the quiet version of awaiting
    /// every pending job, which keeps working while new jobs are still being enqueued.
    public async Task WhenIdleAsync()
    {
        while (true)
        {
            Task[] snapshot;
            lock (_gate)
            {
                snapshot = [.. _pending.Values];
            }
            if (snapshot.Length == 0)
            {
                return;
            }
            // Jobs enqueued while waiting are picked up by the next pass; the loop ends only when
            // a snapshot is empty.
            await Task.WhenAll(snapshot).ConfigureAwait(false);
        }
    }

    private async Task<ExecutionReportSidecar?> RunAsync(string key, ExecutionReportJob job)
    {
        var entered = false;
        try
        {
            var token = _shutdown.Token;
            // The slot wait observes shutdown, so queued jobs cancel instead of waiting for a slot
            // after Dispose.
            await _slots.WaitAsync(token).ConfigureAwait(false);
            // Recorded so the finally releases a slot only when one was actually taken.
            entered = true;
            _progress[key] = ExecutionReportState.Writing;
            Changed?.Invoke(job.Workspace, job.Test);
            var vlm = await provider(job, token).ConfigureAwait(false);
            return await writer.WriteAsync(job, vlm, token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            // Shutdown and a disposed token source both end the job quietly with null, as
            // EnqueueAsync promises.
            return null;
        }
        catch (Exception exception) when (Boundary.Tolerates(exception))
        {
            // The unavailability is recorded so it stays visible instead of reading
            // like a job that is still in flight.
            var sidecar = new ExecutionReportSidecar(1, ExecutionReportState.Failed,
                DateTimeOffset.UtcNow, null, 0, 0, 0, 0, null, "No model to write the report with: " + exception.Message);
            try
            {
                // Written to disk so the unavailable state survives after the in-memory progress
                // entry is removed.
                sidecar.Write(job.Workspace, job.Test);
            }
            // An unwritable folder must not strand the coalesced callers awaiting this task.
            catch (Exception cause) when (cause is IOException or UnauthorizedAccessException) { }
            return sidecar;
        }
        finally
        {
            if (entered)
            {
                _slots.Release();
            }
            lock (_gate)
            {
                // Progress and pending are cleared together under the gate, so a new request for
                // this key after this point starts a fresh job.
                _progress.TryRemove(key, out _);
                _pending.Remove(key);
            }
            Changed?.Invoke(job.Workspace, job.Test);
        }
    }

    private static string Key(string workspace, string testName) => Path.GetFullPath(workspace) + "|" + testName;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Cancelling wakes every job waiting for a slot or inside the provider or writer, which
        // then return null.
        _shutdown.Cancel();
        _shutdown.Dispose();
    }
}
