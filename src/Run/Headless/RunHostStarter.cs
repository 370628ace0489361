using System.Diagnostics;
using BridaVan.Desktop.Core.Cli;
using BridaVan.Operations.Run.Host;
using BridaVan.TestCenter.Domain;

namespace BridaVan.Run.Headless;

/// <summary>
/// Starts the run service that ships beside the CLI when none answers on this user's pipe: with
/// <c>--idle-end</c>, so a run service <c>bridavan mcp</c> started ends by itself once it has been idle.
/// </summary>
/// <param name="program">The run service's program.</param>
internal sealed class RunHostStarter(string program)
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(15);

    /// <summary>The run service's program in <paramref name="folder"/>.</summary>
    public static RunHostStarter ProgramIn(string folder) =>
        new(Path.Combine(folder, RunHostInstallation.ProgramName + (OperatingSystem.IsWindows() ? ".exe" : "")));

    /// <summary>The program this starter starts.</summary>
    public string Program => program;

    /// <summary>Starts the run service and connects to it once its pipe answers.</summary>
    /// <exception cref="ProjectOperationException">The program is missing, or its pipe did not answer in time.</exception>
    public async Task<RunHostClient> StartAsync(CancellationToken cancellationToken)
    {
        if (!System.IO.File.Exists(program))
            throw new ProjectOperationException($"The run service is not installed beside the CLI ({program}), so no run can start.");

        // Not waited for: the run service outlives this process, and ends itself once idle. Its output is not this
        // process's: under `bridavan mcp` standard output carries the protocol alone.
        using (Process.Start(new ProcessStartInfo(program, "--idle-end") { UseShellExecute = false, RedirectStandardOutput = true }))
        {
        }

        var deadline = DateTimeOffset.UtcNow + StartTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            if (await RunHostPipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false) is { } client)
                return client;
            await Task.Delay(ConnectTimeout, cancellationToken).ConfigureAwait(false);
        }

        throw new ProjectOperationException($"The run service was started but did not answer within {StartTimeout.TotalSeconds:0} seconds.");
    }
}
