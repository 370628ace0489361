namespace BridaVan.TestCenter.Domain;

/// <summary>
/// Unknown is the default for entries not matching any recognized test-tree file.
/// </summary>
public enum Kind
{
    Unknown,
    Folder,
    TestCase,
    Setup,
    Teardown,
    Rules,
    UiInformation,
}
