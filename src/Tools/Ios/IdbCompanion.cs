using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace BridaVan.Tools.Ios;

/// <summary>
/// Locates and drives the <c>idb_companion</c> binary on a macOS host.
/// Liveness of a started companion is "process alive AND port listening".
/// </summary>
public static class IdbCompanion
{
    /// <summary>Env var that points at the binary explicitly.</summary>
    public const string PathEnvironmentVariable = "BRIDAVAN_IDB_COMPANION_PATH";

    /// <summary>
    /// Homebrew prefixes, Apple Silicon first and then Intel. They are tried only after the
    /// override and PATH both miss.
    /// </summary>
    private static readonly string[] WellKnownLocations =
    [
        "/opt/homebrew/bin/idb_companion",
        "/usr/local/bin/idb_companion",
    ];

    /// <summary>
    /// Resolution order: explicit env override, <c>PATH</c>, then common brew prefixes.
    /// </summary>
    public static string? ResolvePath()
    {
        string? configured = Environment.GetEnvironmentVariable(PathEnvironmentVariable);
        // An override that is set but points nowhere falls through to PATH instead of failing.
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
        {
            return configured;
        }

        string? pathVariable = Environment.GetEnvironmentVariable("PATH");
        string[] directories = pathVariable?.Split(Path.PathSeparator) ?? [];
        foreach (string directory in directories)
        {
            // An empty PATH entry, as in "a::b", is skipped so that it never resolves to a
            // relative "idb_companion" in the working directory.
            if (directory.Length == 0)
            {
                continue;
            }

            string candidate = Path.Combine(directory, "idb_companion");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return WellKnownLocations.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// Each read runs the full resolution again and probes the filesystem every time.
    /// </summary>
    public static bool IsAvailable => ResolvePath() is not null;

    /// <summary>
    /// Runs <c>idb_companion --list 1</c> and parses the newline-delimited JSON it emits.
    /// </summary>
    public static async Task<IReadOnlyList<IdbTarget>> ListTargetsAsync(
        CancellationToken cancellationToken = default)
    {
        string path = ResolvePath() ?? throw MissingBinary();

        ProcessStartInfo startInfo = new(path, "--list 1")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };

        using Process process = new() { StartInfo = startInfo };
        process.Start();

        // Both pipes are read before waiting for exit. Waiting first could deadlock once the child
        // fills a pipe buffer.
        Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        string stdout = await stdoutTask.ConfigureAwait(false);
        if (process.ExitCode != 0)
        {
            // Stderr is only awaited on failure, where it feeds the error message.
            string stderr = await stderrTask.ConfigureAwait(false);
            throw new AgentOSException(
                $"idb_companion --list failed (exit {process.ExitCode}): {Tail(stderr)}");
        }

        return ParseTargets(stdout);
    }

    /// <summary>
    /// Starts a per-target companion serving gRPC on <paramref name="port"/> and returns once
    /// it is listening.
    /// </summary>
    internal static async Task<IdbCompanionProcess> StartAsync(
        string udid,
        int port,
        CancellationToken cancellationToken = default)
    {
        string path = ResolvePath() ?? throw MissingBinary();

        ProcessStartInfo startInfo = new(path)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ArgumentList quotes each item separately, so a udid is always passed as exactly one
        // argument.
        startInfo.ArgumentList.Add("--udid");
        startInfo.ArgumentList.Add(udid);
        startInfo.ArgumentList.Add("--grpc-port");
        // Invariant culture keeps the port as plain ASCII digits.
        startInfo.ArgumentList.Add(port.ToString(CultureInfo.InvariantCulture));

        // Not disposed here, because ownership passes to the handle below, which kills and
        // disposes it.
        Process process = new() { StartInfo = startInfo };
        process.Start();

        // Drain both pipes continuously so a full pipe buffer cannot stall the child.
        process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        // The reads use CancellationToken.None so they outlive caller cancellation. Stderr is
        // still needed if the companion exits early.
        Task<string> stderrTask = process.StandardError.ReadToEndAsync(CancellationToken.None);

        // The handle is created before the wait, so a timeout, early exit or cancellation disposes
        // it and kills the tree.
        IdbCompanionProcess handle = new(process, port);
        try
        {
            await WaitUntilListeningAsync(process, port, stderrTask, cancellationToken)
                .ConfigureAwait(false);
            return handle;
        }
        catch
        {
            await handle.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Asks the OS for a currently free loopback port.</summary>
    internal static int PickFreePort()
    {
        // Port 0 makes the OS pick a free ephemeral port. The listener is stopped before
        // returning, so the port is released and not held.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Parses the newline-delimited JSON that <c>idb_companion --list 1</c> emits. Non-JSON
    /// lines and lines without a udid are skipped silently.
    /// </summary>
    internal static IReadOnlyList<IdbTarget> ParseTargets(string output)
    {
        List<IdbTarget> targets = [];

        // TrimEntries removes a trailing '\r', and RemoveEmptyEntries drops blank lines.
        foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Lines not starting with '{' never reach the JSON parser.
            if (!line.StartsWith('{'))
            {
                continue;
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(line);
                JsonElement root = document.RootElement;

                string udid = GetString(root, "udid");
                // A target without a udid cannot be addressed, so {"name":"x"} is skipped.
                if (udid.Length == 0)
                {
                    continue;
                }

                targets.Add(new IdbTarget(
                    Udid: udid,
                    Name: GetString(root, "name"),
                    State: GetString(root, "state"),
                    OsVersion: GetString(root, "os_version"),
                    TargetType: GetString(root, "type"),
                    Architecture: GetString(root, "architecture")));
            }
            catch (JsonException)
            {
                // A garbled line must not fail target discovery wholesale.
            }
        }

        return targets;
    }

    /// <summary>
    /// Polls until the companion accepts a TCP connection on the port, failing fast if the
    /// process exits first. The deadline bounds the whole call.
    /// </summary>
    private static async Task WaitUntilListeningAsync(
        Process process,
        int port,
        Task<string> stderrTask,
        CancellationToken cancellationToken)
    {
        TimeSpan deadline = TimeSpan.FromSeconds(20);
        TimeSpan elapsed = TimeSpan.Zero;
        TimeSpan step = TimeSpan.FromMilliseconds(150);

        while (elapsed < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The exit check comes before the probe, so a crashed companion fails right away with
            // its stderr instead of polling until the deadline.
            if (process.HasExited)
            {
                string stderr = await stderrTask.ConfigureAwait(false);
                throw new AgentOSException(
                    $"idb_companion exited (code {process.ExitCode}) before serving port {port}: {Tail(stderr)}");
            }

            try
            {
                using TcpClient probe = new();
                await probe.ConnectAsync(IPAddress.Loopback, port, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            catch (SocketException)
            {
                // A refused connection means the companion is not listening yet. Only these 150 ms
                // delays count toward the 20 s, which allows about 133 retries.
                await Task.Delay(step, cancellationToken).ConfigureAwait(false);
                elapsed += step;
            }
        }

        throw new AgentOSException(
            $"idb_companion did not open port {port} within {deadline.TotalSeconds:0}s.");
    }

    /// <summary>
    /// Missing, null or non-string values all become "". For example, "udid": 5 yields "" and the
    /// line is skipped.
    /// </summary>
    private static string GetString(JsonElement element, string property) =>
        element.TryGetProperty(property, out JsonElement value)
            && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    /// <summary>Bounds stderr noise in error messages; never echoes the whole stream.</summary>
    private static string Tail(string text)
    {
        string trimmed = text.Trim();
        // Keeps the last 500 characters. A 1200-character stderr yields characters 700 to 1199.
        return trimmed.Length <= 500 ? trimmed : trimmed[^500..];
    }

    private static AgentOSException MissingBinary() => new(
        "idb_companion not found. Install it on the Mac via "
            + "`brew tap facebook/fb && brew install idb-companion`, "
            + $"or set {PathEnvironmentVariable} to the binary.");
}
