using BridaVan.Tools;
using BridaVan.Extending;
using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Engine.Tools.Default;

/// <summary>
/// The source of the tools every run has from the start: the run's own files
/// and workspace (see <see cref="BuiltinDefaultTools"/>), offered to every
/// target. Enabled means the run's <c>tools.json</c> lists the tool under
/// active (<see cref="ToolsConfig.IsEnabled"/>).
/// </summary>
public sealed class DefaultToolsSource : IToolSource
{
    /// <summary>
    /// Names this stage in the loader's messages.
    /// </summary>
    public string StageName(ExtendingContext project) => "the default tools";

    public Task<LoadedTools> LoadAsync(ToolSourceRequest request, CancellationToken cancellationToken = default)
    {
        // The config is read once and shared by every target's tool list.
        var config = ToolsConfig.Load(request.Project.ProjectRoot);
        // Build runs once per target, so each target gets its own tool instances, and the list
        // keeps the order of the targets.
        var perTarget = request.Targets
            .Select(_ => (IReadOnlyList<Tool>)BuiltinDefaultTools.Build(request.Project, config).ToArray())
            .ToList();
        // This source is synchronous, so it returns a completed task. The second list of
        // LoadedTools is always empty here.
        return Task.FromResult(new LoadedTools(perTarget, []));
    }
}
