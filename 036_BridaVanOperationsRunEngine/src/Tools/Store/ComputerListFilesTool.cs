using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Computer;
namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// Store tool that lists the files in a folder on the controlled machine — handy for a
/// test that needs to confirm an export, download or generated report actually appeared,
/// or to find the file when its name isn't predictable. Listing a directory returns
/// <b>entry names</b>, which the agent needs to <i>discover</i> an unknown filename
/// before reading the right one with <see cref="ComputerReadFileTool"/>.
///
/// <para>
/// Only paths inside the configured base directories are listed: an absolute path must lie
/// inside one of them, and a relative path is joined to each base directory and kept only
/// where the result stays inside it. The allowed-extension set is part of the description
/// as well as the runtime filter, so <c>Configure</c> rebuilds the description.
/// </para>
/// </summary>
[StoreTool(Id = "computer_list_files", Kind = ToolKind.Optional, Name = "List remote files",
    Icon = "folder-search",
    Blurb = "See what files are in a folder on the test machine.",
    Details =
        "Lets the agent list a directory on the machine it's driving — useful for checking that an export, download " +
        "or generated report actually appeared, and for finding its filename when that name isn't predictable. You " +
        "set one or more base folders when you turn this on, and the agent can't look outside them.",
    ConfigType = typeof(Config))]
public sealed class ComputerListFilesTool : Tool, IConfigurableTool
{
    private readonly IAgentOs _agentOs;

    private Config _config = new();

    public ComputerListFilesTool(IAgentOs agentOs)
        : base(
            name: "computer_list_files",
            description: BuildDescription([]),
            inputSchema: new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["path"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["description"] =
                            "Subdirectory to list — relative (tried against each configured base directory) or an " +
                            "absolute path inside one of them. Omit to list every configured base directory.",
                    },
                },
                ["required"] = new JsonArray(),
            })
    {
        _agentOs = agentOs;
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        _config = StoreToolConfigBinder.Bind<Config>(config);
        // The description is rebuilt after binding because the extension list it advertises comes
        // from the new config; the constructor starts with an empty set.
        Description = BuildDescription(_config.AllowedExtensions);
    }

    private static string BuildDescription(IReadOnlyCollection<string> allowedExts)
    {
        var exts = allowedExts.Count > 0
            ? " Only files with the following extensions are returned: " +
              string.Join(", ", allowedExts.Order()) + "."
            : "";
        return "List files in a directory on the machine being controlled via AgentOS. " +
               "Only paths within the configured base directories are accessible." + exts +
               " Returns a newline-separated list of file names.";
    }

    public override async ValueTask<ToolResult> InvokeAsync(JsonObject input, CancellationToken cancellationToken = default)
    {
        var baseDirs = ToolPathValidation.SplitList(_config.BaseDir);
        if (baseDirs.Count == 0)
            return ToolResult.Error("No base directory configured for this tool.");

        // A missing or null "path" becomes empty, which lists every base directory rather than
        // failing.
        var rawPath = input["path"]?.GetValue<string>() ?? "";
        if (string.IsNullOrWhiteSpace(rawPath))
            return await ListBaseDirsAsync(baseDirs, cancellationToken).ConfigureAwait(false);
        // Absolute paths are checked against the bases as given; relative ones are joined to each
        // base first, so both routes end at the same containment rule.
        return RemotePaths.IsAbsolute(rawPath)
            ? await ListAbsoluteAsync(rawPath, baseDirs, cancellationToken).ConfigureAwait(false)
            : await ListRelativeAsync(rawPath, baseDirs, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask<ToolResult> ListBaseDirsAsync(IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
    {
        // With a single base the listing is returned bare, without the "dir:" header used when
        // several bases are listed.
        if (baseDirs.Count == 1)
        {
            var (names, err) = await ListAsync(baseDirs[0], cancellationToken).ConfigureAwait(false);
            return err != null ? ToolResult.Error(err) : ToolResult.FromText(Render(names!));
        }

        var output = new StringBuilder();
        foreach (var dir in baseDirs)
        {
            // One base that fails to list does not fail the call; its error is shown inline under
            // its own header and the rest are still listed.
            var (names, err) = await ListAsync(dir, cancellationToken).ConfigureAwait(false);
            output.AppendLine($"{dir}:");
            output.AppendLine(err != null ? $"(could not list: {err})" : Render(names!));
            output.AppendLine();
        }

        // TrimEnd drops the blank line appended after the last directory.
        return ToolResult.FromText(output.ToString().TrimEnd());
    }

    private async ValueTask<ToolResult> ListAbsoluteAsync(string rawPath, IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
    {
        if (!baseDirs.Any(dir => RemotePaths.IsInside(rawPath, dir)))
            return ToolResult.Error("Access denied: path is outside the configured base directories.");

        var (names, err) = await ListAsync(rawPath, cancellationToken).ConfigureAwait(false);
        return err != null ? ToolResult.Error("Could not list files: " + err) : ToolResult.FromText(Render(names!));
    }

    private async ValueTask<ToolResult> ListRelativeAsync(string rawPath, IReadOnlyList<string> baseDirs, CancellationToken cancellationToken)
    {
        // Joining can climb out of the base (for example "../x"), so each joined path is kept only
        // if it still lies inside the base it was joined to.
        var candidates = baseDirs.Select(dir => (dir, full: RemotePaths.Join(dir, rawPath)))
            .Where(c => RemotePaths.IsInside(c.full, c.dir))
            .ToList();
        if (candidates.Count == 0)
            return ToolResult.Error("Access denied: path is outside the configured base directories.");

        string? lastError = null;
        // Bases are tried in configured order and the first one that lists wins; only the last
        // error is reported if all fail.
        foreach (var (_, fullPath) in candidates)
        {
            var (names, err) = await ListAsync(fullPath, cancellationToken).ConfigureAwait(false);
            if (err == null)
                return ToolResult.FromText(Render(names!));
            lastError = err;
        }

        return ToolResult.Error(
            $"Could not list '{rawPath}' under any of the {candidates.Count} configured base directories. Last error: {lastError}");
    }

    private async ValueTask<(IReadOnlyList<string>? Names, string? Error)> ListAsync(string directory, CancellationToken cancellationToken)
    {
        try
        {
            var names = await _agentOs.GetFileNamesAsync(directory, cancellationToken).ConfigureAwait(false);
            return (names, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            // Returns names or an error message, never both; callers rely on Names being non-null
            // whenever Error is null.
            return (null, e.Message);
        }
    }

    private string Render(IReadOnlyList<string> fileNames)
    {
        // An empty extension set means no filter. Path.GetExtension returns only the last
        // extension, so ".gz" matches "a.tar.gz" but ".tar.gz" never matches.
        var filtered = fileNames
            .Where(f => _config.AllowedExtensions.Count == 0 || _config.AllowedExtensions.Contains(Path.GetExtension(f)))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A directory whose entries are all filtered out reads the same as an empty one.
        return filtered.Count == 0 ? "(no entries match)" : string.Join("\n", filtered);
    }

    private sealed class Config
    {
        private IReadOnlySet<string>? _allowedExtensions;

        /// <summary>See <see cref="ComputerReadFileTool"/>'s matching field — one or more test-machine folders, and the agent can't look outside them.</summary>
        [StoreToolConfigField(Label = "Base directories", Required = true, Kind = StoreToolConfigFieldKind.PathList, DevicePath = true,
            Hint = "Folders on the test machine (the computer the agent controls) — use that machine's path style.")]
        public string BaseDir { get; set; } = "";

        [StoreToolConfigField(Label = "Allowed file extensions", Placeholder = ".log,.txt,.csv")]
        public string FileExtensions { get; set; } = "";

        // Normalized once, on first read: every entry gets a leading dot, since
        // `Path.GetExtension(f)` always returns one, and matching ignores case so
        // `.log` also admits `.LOG`.
        public IReadOnlySet<string> AllowedExtensions => _allowedExtensions ??=
            FileExtensions.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(e => e.StartsWith('.') ? e : "." + e)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
