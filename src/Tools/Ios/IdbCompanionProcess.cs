using System.Diagnostics;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Owns one per-target <c>idb_companion</c> child process. Disposal kills the whole process
/// tree, so cancellation and teardown can never orphan a companion.
/// </summary>
internal sealed class IdbCompanionProcess : IAsyncDisposable
{
    private readonly Process _process;

    public IdbCompanionProcess(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public int Port { get; }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                // Kills the whole tree so that any children of the companion go with it.
                _process.Kill(entireProcessTree: true);
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(5));
                // The wait is capped at 5 s so disposal cannot hang. A timeout is swallowed below.
                await _process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // The companion did not exit within the timeout.
        }
        catch (InvalidOperationException)
        {
            // The child exited between the check and the kill.
        }
        finally
        {
            // The process is disposed even when the kill or the wait throws.
            _process.Dispose();
        }
    }
}
