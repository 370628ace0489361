namespace BridaVan.Devices.Setup;

/// <summary>
/// Runs the command-line tools the setups and provisioners drive (adb, avdmanager, sdkmanager,
/// emulator, xcrun). The seam tests replace to see the command lines issued.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Runs <paramref name="executable"/> to its end (or <paramref name="timeout"/>), feeding
    /// <paramref name="stdin"/> and capturing its output. <paramref name="environment"/> adds to
    /// or replaces variables of this process's environment.
    /// </summary>
    Task<ProcessResult> RunAsync(
        string executable,
        IReadOnlyList<string> arguments,
        string? stdin = null,
        TimeSpan? timeout = null,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default);

    /// <summary>As <see cref="RunAsync"/>, handing each stdout line to <paramref name="onOutputLine"/> as it comes.</summary>
    Task<ProcessResult> RunStreamingAsync(
        string executable,
        IReadOnlyList<string> arguments,
        Action<string> onOutputLine,
        TimeSpan timeout,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken cancellationToken = default);

    /// <summary>Starts a long-running process (an emulator) and returns without waiting for it.</summary>
    IStartedProcess StartDetached(
        string executable,
        IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null);
}

/// <summary>How a tool run ended.</summary>
/// <param name="ExitCode">The exit code (-1 when it timed out and was killed).</param>
/// <param name="Stdout">Its standard output.</param>
/// <param name="Stderr">Its standard error.</param>
/// <param name="TimedOut">True when it ran past its timeout and was killed.</param>
public sealed record ProcessResult(int ExitCode, string Stdout, string Stderr, bool TimedOut = false)
{
    /// <summary>It finished in time with exit code 0.</summary>
    public bool Ok => !TimedOut && ExitCode == 0;
}
