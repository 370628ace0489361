namespace BridaVan.DesignSystem;

/// <summary>Whether a <see cref="Components.PathField"/> picks a file or a folder.</summary>
public enum PathKind
{
    File,
    Folder,
}
