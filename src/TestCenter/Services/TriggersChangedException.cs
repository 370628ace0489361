namespace BridaVan.TestCenter.Services;

/// <summary>A save's edit was prepared against an older configuration than the holder's. Saving it there
/// would rewrite the file without that edit, so the edit is refused instead.</summary>
public sealed class TriggersChangedException(string projectRoot) : Exception(
    $"The triggers of {projectRoot} changed since they were read. Read them again, then change them.");
