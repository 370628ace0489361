using BridaVan.Operations.Run.Engine.CustomTools;
using BridaVan.TestCenter.Services;

namespace BridaVan.Operations.Run.Services.Forge;

/// <summary>
/// Compile-only check for Forge: runs the Roslyn Scripting pipeline on the
/// given source and collects every script diagnostic as human-readable text.
/// No tool registration, no side effects.
/// </summary>
public sealed class CustomToolCompiler : ICustomToolCompiler
{
    /// <summary>
    /// Read on every check, so each call follows whichever project is current at that moment.
    /// </summary>
    private readonly ProjectManager _projects;

    public CustomToolCompiler(ProjectManager projects)
    {
        _projects = projects;
    }

    /// <summary>
    /// Compiles against the open project's path; with no project open, an empty path is passed
    /// instead of failing, so a check still runs without project context.
    /// </summary>
    public Task<IReadOnlyList<string>> CheckAsync(string source)
        => RoslynScriptLoader.CompileErrorsAsync(
            source,
            _projects.Current?.FullPath ?? "");
}
