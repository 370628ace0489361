using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Reads a text file from the driven machine, limited to the configured base folders; an absolute
/// path must already sit inside one of them, and a relative path is tried against each folder in
/// order.
/// </summary>
[StoreTool(
    Id = "computer_read_file",
    Kind = ToolKind.Optional,
    Name = "Read remote file",
    Icon = "file-down",
    Blurb = "Read a file's contents from the test machine.",
    Details = "Returns the text of a file on the machine being driven, so a test can check what was written rather than only what was displayed — the contents of an exported CSV, a config file, a log line. Pairs naturally with the file-listing tool: find the file, then read it. You set one or more base folders when you turn this on, and the agent can't read outside them.",
    ConfigType = typeof(Config))]
public sealed class ComputerReadFileTool : Tool, IConfigurableTool
{
    private Config _config = new();
    private readonly Func<string, CancellationToken, Task<byte[]>> _getFile;

    private ComputerReadFileTool(Func<string, CancellationToken, Task<byte[]>> getFile)
        : base("computer_read_file", "Read a text file on the machine being controlled via AgentOS. Only files inside the "
            + "configured base directories can be read.", new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["path"] = JsonSchema.String("The file to read — relative (tried against each configured base directory) or an "
                    + "absolute path inside one of them."),
            },
            ["required"] = new JsonArray("path"),
        })
        => _getFile = getFile;

    public ComputerReadFileTool(BridaVan.Devices.Drivers.AgentOS.ComputerTarget target) : this(target.GetFileAsync)
    {
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        _config = StoreToolConfigBinder.Bind<Config>(config);
    }

    /// <summary>
    /// Every failure other than cancellation comes back as an error result rather than an
    /// exception, so the agent can read the message and retry.
    /// </summary>
    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var baseDirs = ToolPathValidation.SplitList(_config.BaseDir);
        if (baseDirs.Count == 0)
            return ToolResult.Error("No base directory configured for this tool.");

        var rawPath = input["path"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(rawPath))
            return ToolResult.Error("path is required.");

        // An absolute path is read once with no fallback, because joining it onto a base folder
        // would mean nothing.
        if (RemotePaths.IsAbsolute(rawPath))
        {
            // An absolute path must already be inside a base dir — refuse otherwise.
            if (!baseDirs.Any(dir => RemotePaths.IsInside(rawPath, dir)))
                return ToolResult.Error("Access denied: path is outside the configured base directories.");
            return await ReadAsync(rawPath, cancellationToken).ConfigureAwait(false);
        }

        // Relative: join against each configured base dir, keep the ones that land inside itself, and read the first one that exists.
        var candidates = baseDirs
            .Select(dir => (Dir: dir, Full: RemotePaths.Join(dir, rawPath)))
            .Where(c => RemotePaths.IsInside(c.Full, c.Dir))
            .ToList();
        // Empty here means the relative path escaped every base folder, for example through "..",
        // so it is refused before any read is tried.
        if (candidates.Count == 0)
            return ToolResult.Error("Access denied: path is outside the configured base directories.");

        // Only the last failure is reported: with two folders where both reads fail, the message
        // shows the second folder's error.
        Exception? lastError = null;
        foreach (var candidate in candidates)
        {
            try
            {
                var bytes = await _getFile(candidate.Full, cancellationToken).ConfigureAwait(false);
                // Bytes are decoded as UTF-8 whatever the file really holds, so a binary file
                // comes back as replacement characters instead of an error.
                return ToolResult.FromText(Encoding.UTF8.GetString(bytes));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (Boundary.Tolerates(ex))
            {
                lastError = ex; // not there (or unreadable) under this base dir — try the next one
            }
        }
        return ToolResult.Error($"Could not read '{rawPath}' under any of the {candidates.Count} configured base directories. Last error: {lastError?.Message}");
    }

    private async ValueTask<ToolResult> ReadAsync(string fullPath, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _getFile(fullPath, cancellationToken).ConfigureAwait(false);
            return ToolResult.FromText(Encoding.UTF8.GetString(bytes));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
            return ToolResult.Error("Could not read file: " + ex.Message);
        }
    }

    private sealed class Config
    {
        [StoreToolConfigField(
            Label = "Base directories", Required = true,
            Kind = StoreToolConfigFieldKind.PathList, DevicePath = true,
            Hint = "Folders on the test machine (the computer the agent controls) — use that machine's path style.")]
        public string BaseDir { get; set; } = "";
    }
}
