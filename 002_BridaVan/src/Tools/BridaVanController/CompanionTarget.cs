using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
///     A width and height in pixels.
/// </summary>
/// <param name="Width">Width in pixels.</param>
/// <param name="Height">Height in pixels.</param>
public sealed record CompanionSize(int Width, int Height);

/// <summary>
///     The visible part of the capture, in pixels. Omit it to stream full frames.
/// </summary>
public sealed record CompanionRegion(int XMin, int YMin, int XMax, int YMax);

/// <summary>
///     Where a companion streams and is controlled. <see cref="DefaultPort" /> is 27000.
/// </summary>
public sealed record CompanionDefinition(
    CompanionPlatform Platform,
    string Host,
    int Port,
    string CaptureLabel,
    CompanionSize Capture,
    CompanionSize Viewport,
    CompanionRegion? Region = null)
{
    public const int DefaultPort = 27000;
}

/// <summary>
///     A target whose device connects to a companion (Android or iOS) and streams through the BridaVan Controller.
/// </summary>
public sealed class CompanionTarget : LocalComputerTarget
{
    /// <summary>
    /// Keeps the busy-port probe short so a silent port does not hold up start.
    /// </summary>
    private static readonly TimeSpan PortProbeTimeout = TimeSpan.FromMilliseconds(500);
    private readonly ILogger _logger;
    private string? _configPath;

    public CompanionTarget(
        CompanionDefinition companion,
        string? targetName = null,
        string description = "Companion target",
        BridaVanControllerOptions? options = null,
        string? computerId = null,
        ILogger? logger = null,
        bool startExecutionOnConnect = true)
        : base(description, options, controllerName: null, cleanup: false, logLevel: 1, computerId, server: null, logger,
            startExecutionOnConnect)
    {
        Companion = companion;
        // Trims braces so a braced ComputerId yields a name like "companion-ABC" that is also used
        // as the file name.
        TargetName = targetName ?? $"companion-{ComputerId.Trim('{', '}')}";
        _logger = logger ?? NullLogger.Instance;
    }

    public CompanionDefinition Companion { get; }

    /// <summary>
    ///     The target's name in the automation configuration.
    /// </summary>
    public string TargetName { get; }

    internal override string AutomationTargetName => TargetName;

    /// <summary>
    ///     How long the BridaVan Controller waits for the companion target.
    /// </summary>
    public TimeSpan ActivationTimeout { get; init; } = TimeSpan.FromSeconds(30);

    public TimeSpan SettleDelay { get; init; } = TimeSpan.FromSeconds(1);

    internal override TimeSpan AutomationTargetTimeout => ActivationTimeout;

    public override async Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        // Without server autostart no controller is launched here, so no port check or config file
        // is needed.
        if (!Options.ResolveServerAutostart())
        {
            await base.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
            return;
        }

        int port = BridaVanControllerServer.ParsePort(Address);
        // The controller started below would need this port; failing early gives a clear message
        // instead of a second controller clashing with the first.
        if (await IsPortInUseAsync(port, cancellationToken).ConfigureAwait(false))
        {
            throw new BridaVanControllerException(
                $"Port {port} is already in use by another BridaVan Controller. A companion target starts " +
                "its own controller with the companion configuration. Stop that controller, or disconnect the device that uses it, then connect again.");
        }

        string directory = Path.Combine(Path.GetTempPath(), "BridaVan", "companion");
        Directory.CreateDirectory(directory);
        // One file per target name, so two targets sharing a name overwrite each other's file.
        _configPath = Path.Combine(directory, $"{TargetName}.json");
        await File.WriteAllTextAsync(_configPath, CompanionConfig.Build(Companion, TargetName),
                cancellationToken).ConfigureAwait(false);
        // Must be set before the base start, which launches the controller that reads this file.
        Options.ConfigFile = _configPath;

        await base.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
    }

    public override void StopProcess(bool force = false)
    {
        // The process is stopped before the file is removed.
        base.StopProcess(force);

        string? path = _configPath;
        if (path is null)
        {
            return;
        }

        // Cleared before deleting so a repeated stop does not try again, even when deletion fails.
        _configPath = null;
        try
        {
            File.Delete(path);
        }
        catch (IOException exception)
        {
            _logger.LogDebug(exception, "Could not delete companion configuration {Path}", path);
        }
    }

    private static async Task<bool> IsPortInUseAsync(int port, CancellationToken cancellationToken)
    {
        // Linked so that caller cancellation and the probe timeout both abort the connect.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(PortProbeTimeout);
        using var client = new TcpClient();
        try
        {
            await client.ConnectAsync(System.Net.IPAddress.Loopback, port, budget.Token).ConfigureAwait(false);
            // Something accepted the connection, so the port is taken.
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
