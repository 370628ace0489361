using BridaVan.Messages;
using BridaVan.Tools;
using Microsoft.Extensions.Logging;

namespace BridaVan.Caching;

/// <summary>
/// Lists all available pre-recorded trajectory files in the trajectories directory.
/// Call this tool FIRST before execute_trajectory_tool to discover which trajectory files exist.
/// Returns a list of file paths to valid trajectory files (pre-recorded successful UI interaction sequences).
/// Use the returned file paths as the 'path' parameter when invoking execute_trajectory_tool.
/// </summary>
public sealed class RetrieveCachedTestExecutions : Tool
{
    private readonly string _cacheDir;
    private readonly string _trajectoriesFormat;
    private readonly ILogger _logger;

    public RetrieveCachedTestExecutions(
        string cacheDir,
        string trajectoriesFormat = ".json",
        ILogger? logger = null
    ) : base(
        name: $"retrieve_available_trajectories_tool",
        description:
            "Use this tool to list all available pre-recorded trajectory files in the trajectories directory. " +
            "These trajectories represent successful UI interaction sequences that can be replayed using the execute_trajectory_tool. " +
            "Call this tool first to see which trajectories are available before executing one. " +
            "The tool returns a list of file paths to available trajectory files.\n\n" +
            "By default, only valid (non-invalidated) caches are returned. " +
            "Set include_invalid=True to see all caches including those marked as invalid due to repeated failures.",
        inputSchema: new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["include_invalid"] = new System.Text.Json.Nodes.JsonObject
                {
                    ["type"] = "boolean",
                    ["description"] = "Whether to include invalid/invalidated caches in the results. Default is False (only show valid caches).",
                    ["default"] = false
                }
            },
            ["required"] = new System.Text.Json.Nodes.JsonArray()
        })
    {
        _cacheDir = cacheDir;
        _trajectoriesFormat = trajectoriesFormat;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        IsCacheable = true;
    }

    public override async ValueTask<ToolResult> InvokeAsync(
        System.Text.Json.Nodes.JsonObject input,
        CancellationToken cancellationToken = default
    )
    {
        bool includeInvalid = input["include_invalid"]?.GetValue<bool>() ?? false;

        // A missing directory is an error, unlike an empty one, which just yields an empty result.
        if (!Directory.Exists(_cacheDir))
        {
            var msg = $"Trajectories directory not found: {_cacheDir}";
            _logger.LogError("{Message}", msg);
            throw new FileNotFoundException(msg);
        }

        var available = new List<ContentBlock>();

        // Every entry in the directory is visited, subdirectories included; only the ordinal,
        // case-sensitive suffix test below filters them, so ".JSON" files are skipped.
        foreach (string file in Directory.EnumerateFileSystemEntries(_cacheDir))
        {
            if (!file.EndsWith(_trajectoriesFormat, StringComparison.Ordinal))
                continue;

            CacheFile cacheData;
            try
            {
                cacheData = await CacheManager.ReadCacheFileAsync(file, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to read cache file {File}", Path.GetFileName(file));
                continue;
            }

            // Invalid entries are kept only when include_invalid is true; a missing or null input
            // counts as false.
            if (!includeInvalid && !cacheData.Metadata.IsValid)
                continue;

            // The full path is returned, not just the name, so it can be passed straight back as
            // the replay path.
            available.Add(new TextBlock { Text = $"filename: {file} (parameters: {FormatPythonDict(cacheData.CacheParameters)})" });
        }

        if (available.Count == 0)
        {
            // With include_invalid set, the kind is an empty string, so the message reads "No
            // trajectory files"; an empty list is still returned rather than thrown.
            _logger.LogWarning(
                "No {Kind} trajectory files found in {Dir}",
                includeInvalid ? "" : "valid",
                _cacheDir);
        }

        return new ToolResult { Content = available };
    }

    /// <summary>Format a dictionary as a Python-style dict string: <c>{'key': 'value'}</c>.</summary>
    private static string FormatPythonDict(Dictionary<string, string> values)
    {
        if (values.Count == 0) return "{}";
        var sb = new System.Text.StringBuilder("{");
        bool first = true;
        foreach (var (k, v) in values)
        {
            if (!first) sb.Append(", ");
            sb.Append('\'').Append(k).Append("': '").Append(v).Append('\'');
            first = false;
        }
        return sb.Append('}').ToString();
    }
}
