using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Extending;
using BridaVan.Tools;

namespace BridaVan.Operations.Run.Engine.CustomTools;

public sealed class CustomToolsSource : IToolSource
{
    /// <summary>
    /// Counts only .cs files directly in the folder, not in subfolders. With none, the stage has no
    /// name.
    /// </summary>
    public string? StageName(ExtendingContext project)
        => Directory.Exists(project.CustomToolsDir)
           && Directory.EnumerateFiles(project.CustomToolsDir, "*.cs").Any()
            ? "the custom tools"
            : null;

    public async Task<LoadedTools> LoadAsync(ToolSourceRequest request, CancellationToken cancellationToken = default)
    {
        IReadOnlyList<IReadOnlyList<Tool>> custom = await RoslynScriptLoader.LoadPerTargetAsync(
                request.Project, request.Notices, request.Targets, request.Capabilities, cancellationToken)
            .ConfigureAwait(false);
        // Only the first list is filled. The second is always empty here.
        return new LoadedTools(custom, []);
    }
}
