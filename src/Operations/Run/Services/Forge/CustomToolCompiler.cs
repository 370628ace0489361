using System.Collections.Generic;
using System.Threading.Tasks;
using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Compiles custom tool source against the currently open project.
/// </summary>
public sealed class CustomToolCompiler(IProjectScope project) : ICustomToolCompiler
{
    public Task<IReadOnlyList<string>> CheckAsync(string source)
    {
        // With no project open, an empty path is passed instead of null, so the check still runs.
        return RoslynScriptLoader.CompileErrorsAsync(source, project.CurrentProjectPath ?? "");
    }
}
