namespace BridaVan.Projects.Deletion;

/// <summary>
/// The kinds of project item that can be deleted.
/// </summary>
public enum DeletionKind
{
    Test,
    Procedure,
    Folder,
    Plan,
    Run,
    CustomTool,
}
