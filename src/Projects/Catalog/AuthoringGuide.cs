namespace BridaVan.Projects.Catalog;


/// What to know before writing a test for this project: the procedures and
/// tools in place, the shape of the file, the rules, and what is known of the UI.
public sealed record AuthoringGuide(
    string TestsFolder,
    string TestFormat,
    IReadOnlyList<ProcedureInfo> Procedures,
    IReadOnlyList<ToolInfo> Tools,
    string Rules,
    string UiInformation);
