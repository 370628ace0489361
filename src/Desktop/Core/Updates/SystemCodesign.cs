using System.Diagnostics;

namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// Verifies a bundle's signature with the system's codesign tool.
/// </summary>
public sealed class SystemCodesign : ICodesign
{
    private const string CodesignPath = "/usr/bin/codesign";

    /// <summary>
    /// How long the check may take before the process is killed.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <inheritdoc />
    public async Task<CodesignResult> VerifyAsync(string bundle)
    {
        var start = new ProcessStartInfo(CodesignPath)
        {
            ArgumentList = { "--verify", "--deep", "--strict", "-vvvv", bundle },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        using var codesign = Process.Start(start)
                             ?? throw new IOException($"{CodesignPath} did not start.");

        // Both pipes are drained while codesign runs, since -vvvv output could fill a pipe buffer
        // and block the process before it exits.
        var stdout = codesign.StandardOutput.ReadToEndAsync();
        var stderr = codesign.StandardError.ReadToEndAsync();

        using var deadline = new CancellationTokenSource(Timeout);

        try
        {
            // On the deadline the whole process tree is killed and a TimeoutException replaces the
            // cancellation.
            await codesign.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            codesign.Kill(entireProcessTree: true);
            throw new TimeoutException($"{CodesignPath} did not finish within {Timeout.TotalSeconds:0} s.");
        }

        var exitCode = codesign.ExitCode;
        var output = await stdout;
        var error = await stderr;

        // Stdout comes first, then stderr, not interleaved as they were written.
        return new CodesignResult(exitCode, output + error);
    }
}
