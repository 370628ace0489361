using System.Diagnostics;
using System.Text;

namespace BridaVan.Devices.Setup;

/// <summary>The <see cref="IProcessRunner"/> that starts real processes.</summary>
public sealed class RealProcessRunner : IProcessRunner
{
    /// <summary>
    /// Only RunAsync falls back to this when no timeout is given. RunStreamingAsync always takes
    /// its timeout from the caller.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(3);

    public Task<ProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? stdin = null,
        TimeSpan? timeout = null,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(executable, arguments, stdin, null, timeout ?? DefaultTimeout, environment, cancellationToken);

    public Task<ProcessResult> RunStreamingAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string> onOutputLine,
        TimeSpan timeout,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default)
        => RunCoreAsync(executable, arguments, null, onOutputLine, timeout, environment, cancellationToken);

    public IStartedProcess StartDetached(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // Stdin is not redirected, but stdout and stderr are. They must still be read, so the
        // child does not block once a pipe buffer fills.
        var process = Start(executable, arguments, environment, redirectStdin: false);
        var started = new StartedProcess(process);
        // The handlers are attached before the reads begin, so no early line is lost.
        process.OutputDataReceived += (_, e) => started.Append(e.Data, stderr: false);
        process.ErrorDataReceived += (_, e) => started.Append(e.Data, stderr: true);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return started;
    }

    private static async Task<ProcessResult> RunCoreAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? stdin,
        Action<string>? onOutputLine,
        TimeSpan timeout,
        IReadOnlyDictionary<string, string>? environment,
        CancellationToken cancellationToken)
    {
        // Stdin is always redirected here, so it can be closed below even when there is nothing to
        // write.
        using var process = Start(executable, arguments, environment, redirectStdin: true);
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        process.OutputDataReceived += (_, e) =>
        {
            // A null line marks the end of the stream. Nothing is appended for it.
            if (e.Data is null) return;
            // Handlers run on pool threads. The builders are read under the same locks when the
            // result is built.
            lock (stdout) stdout.AppendLine(e.Data);
            // The callback runs outside the lock, on the reader thread, and sees stdout lines
            // only. Stderr is never streamed.
            onOutputLine?.Invoke(e.Data);
        };
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (stderr) stderr.AppendLine(e.Data);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            if (stdin is not null)
            {
                await process.StandardInput.WriteAsync(stdin).ConfigureAwait(false);
            }

            // Closing stdin without input still gives a tool that reads it end-of-file, instead of
            // a wait until the timeout.
            process.StandardInput.Close();
        }
        catch (IOException)
        {
            // The tool exited without reading its input.
        }

        // Either the caller's cancellation or the timeout ends the wait.
        using var timer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timer.CancelAfter(timeout);
        try
        {
            await process.WaitForExitAsync(timer.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            // A caller's cancellation still throws after the kill. Only the timeout turns into a
            // result, with exit code -1.
            cancellationToken.ThrowIfCancellationRequested();
            // The result holds whatever output was read up to the kill. The locks are taken stdout
            // first, as below.
            lock (stdout) lock (stderr) return new ProcessResult(-1, stdout.ToString(), stderr.ToString(), TimedOut: true);
        }

        // The parameterless wait lets the asynchronous readers drain.
        process.WaitForExit();
        lock (stdout) lock (stderr) return new ProcessResult(process.ExitCode, stdout.ToString(), stderr.ToString());
    }

    private static Process Start(string executable, IReadOnlyList<string> arguments, IReadOnlyDictionary<string, string>? environment, bool redirectStdin)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = redirectStdin,
            CreateNoWindow = true,
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // Given variables overwrite inherited ones of the same name. All others stay inherited.
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            info.Environment[name] = value;
        }

        // Process.Start can return null when no new process starts. That case becomes an
        // exception.
        return Process.Start(info) ?? throw new InvalidOperationException($"{executable} did not start.");
    }

    private static void Kill(Process process)
    {
        // The whole tree is killed, so children the tool started stop too.
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { /* already gone */ }
    }

    /// <summary>
    /// Output gathers for the life of the process. Stdout and Stderr return a snapshot at the time
    /// they are read.
    /// </summary>
    private sealed class StartedProcess(Process process) : IStartedProcess
    {
        private readonly StringBuilder _stdout = new();
        private readonly StringBuilder _stderr = new();

        public bool HasExited => process.HasExited;
        /// <summary>
        /// Process.ExitCode throws while the process runs, so check HasExited first.
        /// </summary>
        public int ExitCode => process.ExitCode;
        public string Stdout { get { lock (_stdout) return _stdout.ToString(); } }
        public string Stderr { get { lock (_stderr) return _stderr.ToString(); } }
        public void Kill() => RealProcessRunner.Kill(process);

        internal void Append(string? line, bool stderr)
        {
            if (line is null) return;
            var sink = stderr ? _stderr : _stdout;
            lock (sink) sink.AppendLine(line);
        }
    }
}
