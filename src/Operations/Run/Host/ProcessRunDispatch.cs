using System.Collections.Concurrent;
using System.Diagnostics;

namespace BridaVan.Operations.Run.Host;

using BridaVan.Operations.Run.Engine;
using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.Operations.Run.Services.Runs;

/// <summary>Runs through the run command: one worker process per run, its order on the worker's standard input, row records
/// read from its output and the outcome it ends by.</summary>
public sealed class ProcessRunDispatch(RunnerCommand runner) : IRunDispatch
{
    /// <summary>How long a cancelled run gets after its stop order before the worker's process tree is killed.</summary>
    public static readonly TimeSpan StopGrace = TimeSpan.FromSeconds(30);

    /// <summary>The order that asks a worker to end its run where it stands.</summary>
    public const string StopLine = "stop";

    /// <summary>After the worker exits, how long the streams get to finish reading before the outcome is settled.</summary>
    static readonly TimeSpan StreamDrainTimeout = TimeSpan.FromSeconds(5);

    readonly RunnerCommand runner = runner;
    readonly ConcurrentDictionary<string, Process> _processes = new(StringComparer.Ordinal);

    public async Task DispatchAsync(Run run)
    {
        // A run that ended before dispatch, for example cancelled while queued, never starts a
        // worker.
        if (run.IsEnded) return;

        run.MarkStarting();

        Process process;
        try
        {
            process = Start(run);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Fail(run, $"The run could not be started: {ex.Message} Reinstall BridaVan Desktop if its run service is missing.");
            return;
        }

        using (process)
        {
            // Registered before MarkRunning so a cancel arriving from now on can find the process.
            _processes[run.RunId] = process;
            try
            {
                run.MarkRunning();
                // Covers a cancel that came between MarkStarting and registration, when
                // CancelAsync found no process.
                if (run.CancelRequested) RequestStop(process);

                var output = new LastLine(process.StandardOutput, line => AppendRow(run, line));
                var error = new LastLine(process.StandardError);

                await process.WaitForExitAsync().ConfigureAwait(false);
                // Waits for both readers to finish, but at most the drain timeout, so a grandchild
                // holding the pipes open cannot stall the outcome.
                await Task.WhenAny(Task.WhenAll([output.Reading, error.Reading]), Task.Delay(StreamDrainTimeout)).ConfigureAwait(false);

                Settle(run, process.ExitCode, output.Value, error.Value);
                // Runs after Settle so the fallback record holds the final status.
                RecordWhenWorkerLeftNone(run);
            }
            finally
            {
                _processes.TryRemove(run.RunId, out _);
            }
        }
    }

    static void AppendRow(Run run, string line)
    {
        var message = ConversationRowLine.Parse(line);
        if (message is not null) run.Log.Buffer.Append(message);
    }

    /// <summary>A worker that wrote no run record of its own (for example one that was killed) still gets one, so the run
    /// is not left without a record.</summary>
    static void RecordWhenWorkerLeftNone(Run run)
    {
        // The worker's own record wins; the fallback is written only when none exists.
        if (File.Exists(Path.Combine(run.AgentWorkspace, "run_meta.json"))) return;

        RunPersistence.Write(RunRecords.Of(run), false);
    }

    public Task CancelAsync(Run run)
    {
        if (_processes.TryGetValue(run.RunId, out var process)) RequestStop(process);
        return Task.CompletedTask;
    }

    Process Start(Run run)
    {
        var startInfo = new ProcessStartInfo(runner.FileName)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = run.ProjectRoot,
        };
        foreach (var argument in runner.LeadingArguments) startInfo.ArgumentList.Add(argument);

        var process = Process.Start(startInfo) ?? throw new IOException($"'{runner.FileName}' did not start.");
        try
        {
            // The order is the first line on standard input; the stream stays open so a stop line
            // can follow.
            process.StandardInput.WriteLine(OrderOf(run).ToLine());
            process.StandardInput.Flush();
            return process;
        }
        catch (IOException)
        {
            // If the order cannot be written the process is disposed and the error rethrown, which
            // DispatchAsync reports as a start failure.
            process.Dispose();
            throw;
        }
    }

    /// <summary>The order handed to the run command: where the run stands, what it targets and how it is labelled.</summary>
    internal static RunOrder OrderOf(Run run)
    {
        return new RunOrder(run.ProjectRoot, run.Target, run.Plan, run.ProfileId, run.AgentWorkspace, run.Source, run.SourceDetail, run.Label, run.SelectedTestFiles, null);
    }

    /// <summary>Asks for the stop and closes the order stream, then kills the worker's process tree if it has not exited once
    /// the grace has passed. The kill may find the process already gone.</summary>
    static void RequestStop(Process process)
    {
        try
        {
            process.StandardInput.WriteLine(StopLine);
            // Closing input also signals end of orders to a worker that reads until end of stream.
            process.StandardInput.Close();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }

        _ = KillAfterGraceAsync(process);
    }

    static async Task KillAfterGraceAsync(Process process)
    {
        try
        {
            await Task.Delay(StopGrace).ConfigureAwait(false);
            // A cancel requested twice starts two timers; the second kill finds the process exited
            // or throws, and both cases are ignored.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
    }

    internal static void Settle(Run run, int exitCode, string? lastOutput, string? lastError)
    {
        switch (exitCode)
        {
            // 0 passes; 1 and 5 are a run that did not pass; 130 is a stop. Any other code is a
            // cancel if one was requested, else a failure.
            case 0:
                run.Complete(success: true, lastOutput ?? "The run passed.");
                break;
            case 1:
            case 5:
                // Exit codes 1 and 5 both count as an ordinary failed run, not a system failure.
                run.Complete(success: false, lastOutput ?? "The run did not pass.");
                break;
            case 130:
                run.MarkCanceled("Stopped by the operator.");
                break;
            default:
                if (run.CancelRequested)
                    run.MarkCanceled("Stopped by the operator.");
                else
                    Fail(run, lastError ?? lastOutput ?? $"The run ended with exit code {exitCode}.");
                break;
        }
    }

    static void Fail(Run run, string reason)
    {
        run.Failure = reason;
        run.Complete(success: false, $"Run failed: {reason}", isError: true);
    }

    /// <summary>Keeps the last non-blank line one stream says and, for the stream that carries rows, hands each row on as it
    /// arrives. The reading task is held so the caller can wait for it before reading the last line.</summary>
    sealed class LastLine
    {
        readonly Action<string>? onRow;
        volatile string? value;

        public LastLine(StreamReader reader, Action<string>? onRow = null)
        {
            this.onRow = onRow;
            Reading = ReadAsync(reader);
        }

        public Task Reading { get; }

        public string? Value => value;

        async Task ReadAsync(StreamReader reader)
        {
            try
            {
                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) is not null)
                {
                    // On the row stream, row lines go to onRow and never become the last line;
                    // blank lines never do either.
                    if (onRow is not null && ConversationRowLine.IsRow(line)) onRow(line);
                    else if (!string.IsNullOrWhiteSpace(line)) value = line.Trim();
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }
}
