namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// The DLL paths that the engine should hand to the script compiler as references,
/// plus any non-fatal warnings encountered while resolving the request.
/// </summary>
/// <param name="AssemblyPaths">Paths to the .NET DLLs the script can reference.</param>
/// <param name="Warnings">Non-fatal conditions encountered during resolution.</param>
/// <param name="ResolvedPackages">The packages that were resolved.</param>
public sealed record PackageResolution(
    IReadOnlyList<string> AssemblyPaths,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> ResolvedPackages)
{
    /// <summary>
    /// Native (non-managed) shared libraries discovered while resolving packages.
    /// Empty by default.
    /// </summary>
    public IReadOnlyList<string> NativeLibraryPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Additional directives provided by the application. Empty by default.
    /// </summary>
    public IReadOnlyList<string> AppProvidedDirectives { get; init; } = Array.Empty<string>();
}
