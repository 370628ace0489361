using System.Collections.Generic;

namespace BridaVan.Operations.Run.Engine.CustomTools;

/// <summary>
/// The output of a NuGet package restore: the set of managed-assembly paths, the native-library
/// directories of the resolved packages, user-provided paths, and any non-fatal warnings.
///
/// Native-library and user-provided paths are NOT included in <see cref="AssemblyPaths"/>.
/// </summary>
/// <param name="AssemblyPaths">Absolute paths to <c>.dll</c> files from NuGet packages.</param>
/// <param name="Warnings">Non-fatal warnings.</param>
/// <param name="ResolvedPackages">Display strings like <c>Newtonsoft.Json 13.0.4</c> for caching and diagnostics.</param>
public sealed record PackageResolution(
    IReadOnlyList<string> AssemblyPaths,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> ResolvedPackages
)
{
    /// <summary>
    /// Native-library directories of the resolved packages. Defaults to empty.
    /// </summary>
    public IReadOnlyList<string> NativeLibraryPaths { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// User-provided paths. Defaults to empty.
    /// </summary>
    public IReadOnlyList<string> AppProvidedDirectives { get; init; } = System.Array.Empty<string>();
}
