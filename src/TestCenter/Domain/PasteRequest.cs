namespace BridaVan.TestCenter.Domain;

/// <summary>
/// What <see cref="PasteResolution.Create"/> needs to plan one paste: the copied
/// sources (in copy order), the folder pasted into, and every name that already
/// lives there.
///
/// <para>
/// <see cref="ScopeRoot"/> is the first path segment of what was copied (<c>"sm-staff"</c>
/// in <c>sm-staff/add-staff/setup.md</c>): copies never cross the scope. The convention
/// filenames are <c>TestConventionFiles</c>'s by default; <see cref="ConventionNames"/>
/// overrides the set.
/// </para>
/// </summary>
public sealed record PasteRequest(
    IReadOnlyList<CopySource> Sources,
    string TargetFolder,
    IEnumerable<string> ExistingNames,
    string ScopeRoot,
    IEnumerable<string>? ConventionNames = null)
{
    /// <summary>
    /// With no override, the convention set is the keys of ProjectScaffold.TestConventionFiles,
    /// matched later without regard to case.
    /// </summary>
    public IEnumerable<string> Convention => ConventionNames ?? ProjectScaffold.TestConventionFiles.Keys;
}
