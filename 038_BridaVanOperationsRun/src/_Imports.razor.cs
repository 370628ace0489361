namespace BridaVan.Operations.Run;

/// <summary>Compile anchor for the run UI library's import directive file.</summary>
public class _Imports
{
    /// <summary>
    /// Empty body; the class declares no other members.
    /// </summary>
    protected void Execute() { }
}
