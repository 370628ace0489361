namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Blank starts empty; Demo starts with sample content.
/// </summary>
public enum ProjectTemplateKind
{
    Blank,
    Demo,
    FirstSteps = Demo,
    Empty = Blank,
}
