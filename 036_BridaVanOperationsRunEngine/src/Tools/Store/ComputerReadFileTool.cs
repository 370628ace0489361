using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Store tool that reads a file off the controlled machine and returns its text. Checking
/// what a test <i>wrote</i> (an exported CSV, a config, a log line) rather than only what
/// it <i>showed</i> needs a file read.
///
/// <para>
/// Only paths inside the configured base directories are read: an absolute path must lie
/// inside one of them, and a relative path is joined to each base directory and kept only
/// where the result stays inside it.
/// </para>
/// </summary>
[StoreTool(Id = "computer_read_file", Kind = ToolKind.Optional, Name = "Read remote file",
    Icon = "file-down",
    Blurb = "Read a file's contents from the test machine.",
    Details =
        "Returns the text of a file on the machine being driven, so a test can check what was written rather than " +
        "only what was displayed — the contents of an exported CSV, a config file, a log line. Pairs naturally with " +
        "the file-listing tool: find the file, then read it. You set one or more base folders when you turn this on, " +
        "and the agent can't read outside them.",
    ConfigType = typeof(Config))]
public sealed class ComputerReadFileTool : Tool, IConfigurableTool
{
    /// <summary>
    /// Stays null until Configure runs, so InvokeAsync assumes the tool has been configured first.
    /// </summary>
    private Config _config = null!;
    private readonly IAgentOs _agentOs;

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        _config = StoreToolConfigBinder.Bind<Config>(config);
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var baseDirs = ToolPathValidation.SplitList(_config.BaseDir);
        if (baseDirs.Count == 0)
            return ToolResult.Error("No base directory configured for this tool.");

        var rawPath = input["path"]?.GetValue<string>() ?? "";
        // Unlike the listing tool there is no default target; a path is always required.
        if (string.IsNullOrWhiteSpace(rawPath))
            return ToolResult.Error("path is required.");

        // Absolute path: must sit inside one of the configured base directories.
        // Relative path: tried against each base directory in turn, and the first
        // one that reads wins.
        if (RemotePaths.IsAbsolute(rawPath))
        {
            if (!baseDirs.Any(dir => RemotePaths.IsInside(rawPath, dir)))
                return ToolResult.Error("Access denied: path is outside the configured base directories.");
            return await ReadAsync(rawPath, cancellationToken).ConfigureAwait(false);
        }

        // A join that escapes its base, such as "../secret", is dropped here, and if every base
        // drops it the call is denied.
        var candidates = baseDirs.Select(dir => (dir, full: RemotePaths.Join(dir, rawPath)))
            .Where(c => RemotePaths.IsInside(c.full, c.dir))
            .ToList();
        if (candidates.Count == 0)
            return ToolResult.Error("Access denied: path is outside the configured base directories.");

        string? lastError = null;
        foreach (var (_, fullPath) in candidates)
        {
            try
            {
                var bytes = await _agentOs.GetFileAsync(fullPath, cancellationToken).ConfigureAwait(false);
                // Bytes are decoded as UTF-8 whatever the file's real encoding; invalid sequences
                // become replacement characters rather than failing.
                return ToolResult.FromText(Encoding.UTF8.GetString(bytes));
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) when (Boundary.Tolerates(e)) { lastError = e.Message; }
        }

        return ToolResult.Error(
            $"Could not read '{rawPath}' under any of the {candidates.Count} configured base " +
            $"directories. Last error: {lastError}");
    }

    /// <summary>
    /// Used only for absolute paths, which have one candidate, so the error carries the message
    /// without naming a base.
    /// </summary>
    private async ValueTask<ToolResult> ReadAsync(string fullPath, CancellationToken cancellationToken)
    {
        try
        {
            var bytes = await _agentOs.GetFileAsync(fullPath, cancellationToken).ConfigureAwait(false);
            return ToolResult.FromText(Encoding.UTF8.GetString(bytes));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return ToolResult.Error("Could not read file: " + e.Message);
        }
    }

    private sealed class Config
    {
        [StoreToolConfigField(Label = "Base directories", Required = true, Kind = StoreToolConfigFieldKind.PathList, DevicePath = true,
            Hint = "Folders on the test machine (the computer the agent controls) — use that machine's path style.")]
        public string BaseDir { get; set; } = "";
    }
}
