namespace BridaVan.Projects.Documents;

/// <summary>
/// Classifies project files; only Procedure entries feed the authoring guide's procedure list.
/// </summary>
public enum DocumentKind
{
    Test,
    Procedure,
    Setup,
    Teardown,
    Rules,
    UiInformation,
    ReportFormat
}
