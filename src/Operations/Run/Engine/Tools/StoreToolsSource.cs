using System.IO;
using BridaVan.Extending;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Operations.Run.Engine.Tools.Store;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// <see cref="IToolSource"/> for the store tools: reads the configuration from
/// <c>utils/tools.json</c> and builds each enabled catalog tool once per run target.
/// </summary>
public sealed class StoreToolsSource : IToolSource
{
    public string StageName(ExtendingContext project) => "the store tools";

    public Task<LoadedTools> LoadAsync(ToolSourceRequest request, CancellationToken cancellationToken = default)
    {
        var config = ToolsConfig.Load(request.Project.ProjectRoot);

        foreach (var notice in config.Notices)
            request.Notices.AddNotice("Tool configuration notice\n" + notice);
        // Unknown IDs are only reported; the loop below walks catalog entries, so they are never
        // built.
        WarnUnknownToolIds(config, request.Notices);

        // One list per target, index-aligned with request.Targets, so tools[i] holds what was
        // built for Targets[i].
        var tools = request.Targets.Select(_ => new List<Tool>()).ToList();
        var skipped = new List<string>();
        foreach (var entry in ToolCatalog.Entries)
        {
            // Entries without a Type and tools not enabled are skipped without appearing in the
            // skipped notice.
            if (entry.Type is null || !config.IsEnabled(entry.Id, entry.Kind))
                continue;
            // Relative project folders are resolved against the project root before the tool is built.
            var toolConfig = ResolveProjectFolders(entry, config.ConfigOf(entry.Id), request.Project.ProjectRoot);
            // A tool built for at least one target is not reported, even when other targets
            // rejected it.
            if (!BuildForEachTarget(entry.Type, toolConfig, request, tools))
            {
                // Not built for any target: report why, when a reason is known.
                var reason = ToolConstructor.DescribeSkippedReason(entry.Type, request.Targets);
                // A null reason leaves the tool out; with no reasons at all no notice is added.
                if (reason != null)
                    skipped.Add(reason);
            }
        }

        if (skipped.Count > 0)
            request.Notices.AddNotice(
                "Store tools skipped — device not available for this run\n"
                + string.Join("\n", skipped)
                + "\nThese tools will be active when the project is run against the matching device type.");

        // A LoadedTools takes one tool list per target.
        return Task.FromResult(new LoadedTools([.. tools.Select(t => (IReadOnlyList<Tool>)t)], Array.Empty<Tool>()));
    }

    /// <summary>
    /// For each <see cref="ToolConfigField.ProjectRelative"/> field, replaces its
    /// value with the full path under <paramref name="projectRoot"/> — absolute
    /// values pass through untouched, and multi-value fields are handled value
    /// by value.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ResolveProjectFolders(
        ToolCatalogEntry entry, IReadOnlyDictionary<string, string> config, string projectRoot)
    {
        // The set uses the default case-sensitive comparer, so a stored key is resolved only when
        // it matches the field key exactly.
        var keys = entry.ConfigFields
            .Where(f => f.ProjectRelative)
            .Select(f => f.Key)
            .ToHashSet();
        // No project-relative field: the same map is returned unchanged.
        if (keys.Count == 0)
            return config;

        // With root /p, a list splitting into "a" and "../b" becomes "/p/a" and "/b" joined by a
        // newline; GetFullPath folds the .. segment.
        return config.ToDictionary(
            p => p.Key,
            p => keys.Contains(p.Key)
                ? string.Join('\n', ToolPathValidation.SplitList(p.Value).Select(folder =>
                    RemotePaths.IsAbsolute(folder) ? folder : Path.GetFullPath(Path.Combine(projectRoot, folder))))
                : p.Value);
    }

    /// <summary>
    /// Constructs one instance per target, in target order, adding it to the
    /// matching list; entries the tool expands into are appended individually.
    /// Returns true when at least one target builds it.
    /// </summary>
    private static bool BuildForEachTarget(
        Type type, IReadOnlyDictionary<string, string> toolConfig,
        ToolSourceRequest request, List<List<Tool>> tools)
    {
        var built = false;
        for (var i = 0; i < request.Targets.Count; i++)
        {
            var tool = ToolConstructor.TryConstruct(type, request.Targets[i], toolConfig, request.Capabilities);
            if (tool is null)
                continue;
            built = true;
            // An expanding tool adds only what Expand returns, not itself.
            if (tool is IExpandingTool expanding)
                tools[i].AddRange(expanding.Expand());
            else
                tools[i].Add(tool);
        }
        return built;
    }

    /// <summary>
    /// Adds a notice for each configured tool ID that the catalog does not know;
    /// such entries are ignored.
    /// </summary>
    private static void WarnUnknownToolIds(ToolsConfig config, ExtendingNotices notices)
    {
        foreach (var key in config.Tools.Keys)
        {
            if (ToolCatalog.Find(key) is null)
                notices.AddNotice(
                    "Unknown tool ID in utils/tools.json\n" +
                    $"'{key}' does not exist in this app version — the entry is ignored.");
        }
    }
}
