using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BridaVan.Tools.BridaVanController;

public partial class LocalComputerTarget : ComputerTarget
{
    internal const string BridavanCoreServiceName = "BridavanCoreService";
    internal const int BridavanCoreServicePort = 26000;

    private readonly BridaVanControllerOptions _options;
    private readonly BridaVanControllerServer _server;
    private readonly ILogger _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalComputerTarget"/> class.
    /// </summary>
    /// <param name="description">The description of the local computer target.</param>
    /// <param name="options">The BridaVan controller options.</param>
    /// <param name="address">The address of the BridaVan controller.</param>
    /// <param name="discoverService">Whether to discover a running BridavanCoreService.</param>
    /// <param name="display">The display number to target.</param>
    /// <param name="computerId">Optional custom computer identifier.</param>
    /// <param name="server">Optional server implementation for testing.</param>
    /// <param name="logger">Optional logger instance.</param>
    /// <param name="startExecutionOnConnect">Whether to start automatic execution when connecting to the computer target.</param>
    public LocalComputerTarget(
        string description = "Local computer target",
        BridaVanControllerOptions? options = null,
        string? address = null,
        bool discoverService = true,
        int display = 1,
        string? computerId = null,
        BridaVanControllerServer? server = null,
        ILogger? logger = null,
        bool startExecutionOnConnect = true)
        : this(description, options, address, discoverService, display, computerId, server, logger, startExecutionOnConnect, (Func<bool>?)null)
    {
    }

    /// <inheritdoc />
    public override bool IsLocal => true;

    /// <summary>
    /// The options this device was constructed with.
    /// </summary>
    internal BridaVanControllerOptions Options => this._options;

    /// <summary>
    /// Set only by DiscoverService, and only when the probe reports the core service running. From
    /// then on, StartAsync never starts a local server.
    /// </summary>
    public bool IsService { get; private set; }

    /// <inheritdoc />
    public override async Task StartAsync(bool cleanUp = false, CancellationToken cancellationToken = default)
    {
        // The service owns the controller process on its own port, so nothing is started here.
        if (IsService)
        {
            this._logger.LogDebug("Skipping local controller start; process is managed by service");
            return;
        }

        // switch for context/process mode
        if (!this._options.ResolveServerAutostart())
        {
            this._logger.LogDebug("Skipping local controller start; autostart is disabled (attaching to {Address})", this.Address);
            return;
        }

        await this._server.StartAsync(cleanUp, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override void StopProcess(bool force = false)
    {
        this._server.Stop(force);
    }

    internal static string ReplacePort(string address, int port)
    {
        var v = address;

        var baseIdx = v.IndexOf("://", StringComparison.Ordinal);
        if (baseIdx >= 0)
        {
            v = v.Substring(baseIdx + 3);
        }

        var colon = v.LastIndexOf(':');
        var host = colon >= 0 ? v.Substring(0, colon) : v;
        if (host.Length == 0)
        {
            host = "localhost";
        }

        return $"{host}:{port}";
    }

    private void DiscoverService(Func<bool> coreServiceProbe)
    {
        if (!coreServiceProbe())
        {
            return;
        }

        this._logger.LogInformation("Detected running {ServiceName}; using port {Port} (controller managed by service)", BridavanCoreServiceName, BridavanCoreServicePort);

        this.Address = ReplacePort(this.Address, BridavanCoreServicePort);
        this.IsService = true;
    }


    /// <summary>
    /// Windows only. Everywhere else discovery never switches to the service.
    /// </summary>
    private bool IsBridavanCoreServiceRunning()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var proc = Process.Start(new ProcessStartInfo("sc", "query BridavanCoreService")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            if (proc == null)
            {
                return false;
            }
            // Reads the whole output before waiting, so the child cannot stall on a full stdout
            // pipe.
            var stdout = proc.StandardOutput.ReadToEnd();
            // Waits at most 5 s. After that the query is killed and the service counts as not
            // running.
            if (!proc.WaitForExit(5000))
            {
                proc.Kill();
                return false;
            }
            // A stopped or unknown service (non-zero exit, or no "RUNNING") counts as not running.
            return proc.ExitCode == 0 && stdout.Contains("RUNNING", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or IOException)
        {
            // If sc cannot be started, the failure is logged at debug level and the service counts
            // as absent rather than throwing.
            this._logger.LogDebug(ex, "Failed to query {ServiceName} service", BridavanCoreServiceName);
            return false;
        }
    }

}
