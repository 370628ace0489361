using StreamJsonRpc;

namespace BridaVan.Operations.Run.Host;

/// <summary>One connection to the run service: <see cref="Host"/> asks it, and disposing hangs up.</summary>
public sealed class RunHostClient(JsonRpc rpc, IRunHost host) : IDisposable
{
    /// <summary>The run service, as seen through this connection.</summary>
    public IRunHost Host { get; } = host;

    public void Dispose() => rpc.Dispose();
}
