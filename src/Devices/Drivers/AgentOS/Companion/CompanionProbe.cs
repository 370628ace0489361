using System.Net.Sockets;

namespace BridaVan.Devices.Drivers.AgentOS.Companion;

/// <summary>
/// Asks whether something is listening where a deployed companion is expected,
/// by a plain TCP connect that never writes a byte.
/// </summary>
public static class CompanionProbe
{
    // A loopback connect either lands in the listener's backlog quickly or is
    // refused outright; two seconds covers a busy listener.
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True when a connection to <paramref name="host"/>:<paramref name="port"/>
    /// was accepted within the budget. Every failure to connect, and a budget
    /// that runs out, are reported as false. The caller's own cancellation is
    /// not swallowed: it propagates to the caller.
    /// </summary>
    public static async Task<bool> IsListeningAsync(
        string host,
        int port,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default
    )
    {
        // The linked source cancels on either the caller's token or the budget, so the filter
        // below can tell the two apart by checking the caller's token alone.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout ?? DefaultTimeout);

        // Disposing the client on every exit path closes a connection that was accepted, so the
        // probe never leaves a socket open on the companion.
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, budget.Token);
            return true;
        }
        catch (SocketException)
        {
            // Refused: the port is released, or never bound.
            return false;
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested)
        {
            // The budget ran out before the connection was accepted.
            return false;
        }
    }
}
