using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// A local controller started with a companion configuration: it shows a phone or tablet (the
/// companion) as an automation target of its own, selected by <see cref="AutomationTargetName"/>.
/// Starting refuses a port another controller already holds, since this one must run with the
/// companion configuration.
/// </summary>
public sealed class CompanionControllerEndpoint : LocalControllerEndpoint
{
    private static readonly TimeSpan PortProbeTimeout = TimeSpan.FromMilliseconds(500);
    private string? _configPath;

    public CompanionControllerEndpoint(CompanionDefinition companion, string? name = null, string display = "Companion target",
        BridaVanControllerOptions? options = null, string? computerId = null, bool startExecutionOnConnect = true)
        : base(display, options, computerId: computerId, startExecutionOnConnect: startExecutionOnConnect)
    {
        Companion = companion;
        TargetName = name ?? $"companion-{ComputerId.Trim('{', '}')}";
    }

    public CompanionDefinition Companion { get; }

    /// <summary>The automation target name the companion appears under.</summary>
    public string TargetName { get; }

    internal override string AutomationTargetName => TargetName;

    /// <summary>How long the companion's automation target may take to appear.</summary>
    public TimeSpan ActivationTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a mutating action waits for the companion's screen to settle.</summary>
    public TimeSpan SettleDelay { get; init; } = TimeSpan.FromSeconds(1);

    internal override TimeSpan AutomationTargetTimeout => ActivationTimeout;

    public override async Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        if (!Options.ResolveServerAutostart())
        {
            await base.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
            return;
        }
        var port = BridaVanControllerServer.ParsePort(Address);
        if (await IsPortInUseAsync(port, cancellationToken).ConfigureAwait(false))
        {
            throw new BridaVanControllerException(
                $"Port {port} is already in use by another BridaVan Controller. A companion target starts " +
                "its own controller with the companion configuration. Stop that controller, or disconnect the device that uses it, then connect again.");
        }
        var directory = Path.Combine(Path.GetTempPath(), "BridaVan", "companion");
        Directory.CreateDirectory(directory);
        _configPath = Path.Combine(directory, $"{TargetName}.json");
        await File.WriteAllTextAsync(_configPath, CompanionConfig.Build(Companion, TargetName), cancellationToken).ConfigureAwait(false);
        Options.ConfigFile = _configPath;
        await base.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
    }

    public override void StopProcess(bool force = false)
    {
        base.StopProcess(force);
        var path = _configPath;
        _configPath = null;
        if (path is null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (IOException exception)
        {
            Logger.LogDebug(exception, "Could not delete companion configuration {Path}", path);
        }
    }

    private static async Task<bool> IsPortInUseAsync(int port, CancellationToken cancellationToken)
    {
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(PortProbeTimeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port, budget.Token).ConfigureAwait(false);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
