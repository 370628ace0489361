using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using StreamJsonRpc;

namespace BridaVan.Operations.Run.Host;

/// <summary>
/// The run service's local pipe: JSON-RPC over a named pipe of this user (a Unix domain socket on Linux and macOS,
/// whose path must stay short, so the name is a short hash of the user). The host answers <see cref="IRunHost"/> on it
/// and tells its callers <see cref="IRunHostEvents"/>; a window connects through <see cref="ConnectAsync"/>.
/// </summary>
public static class RunHostPipe
{
    /// <summary>This user's pipe name.</summary>
    public static string Name { get; } = "bv-rh-" + Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName)))[..12];

    /// <summary>Serves <paramref name="host"/> to every caller that connects, until <paramref name="cancellationToken"/> ends it.</summary>
    public static async Task ServeAsync(RunHost host, CancellationToken cancellationToken)
    {
        var connections = new List<Task>();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(Name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    throw;
                }

                connections.RemoveAll(c => c.IsCompleted);
                connections.Add(ServeOneAsync(host, pipe, cancellationToken));
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The service ends.
        }

        await Task.WhenAll(connections).ConfigureAwait(false);
    }

    /// <summary>Connects to the run service, or gives <c>null</c> when none accepts within <paramref name="timeout"/>.</summary>
    /// <param name="events">Hears what the service tells its callers, when given.</param>
    public static async Task<RunHostClient?> ConnectAsync(TimeSpan timeout, CancellationToken cancellationToken, IRunHostEvents? events = null)
    {
        var pipe = new NamedPipeClientStream(".", Name, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }

        var rpc = new JsonRpc(Handler(pipe));
        if (events is not null) rpc.AddLocalRpcTarget<IRunHostEvents>(events, null);
        var client = new RunHostClient(rpc, rpc.Attach<IRunHost>());
        rpc.StartListening();
        return client;
    }

    private static async Task ServeOneAsync(RunHost host, NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            using var rpc = new JsonRpc(Handler(pipe));
            rpc.AddLocalRpcTarget<IRunHost>(host, null);
            var caller = host.Callers.Add(rpc);
            try
            {
                rpc.StartListening();
                await rpc.Completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ConnectionLostException or IOException)
            {
                // The caller or the service went away.
            }
            finally
            {
                host.Callers.Remove(caller);
            }
        }
    }

    private static IJsonRpcMessageHandler Handler(Stream pipe) =>
        new HeaderDelimitedMessageHandler(pipe, pipe, new SystemTextJsonFormatter());
}
