namespace BridaVan.Projects.Ports;

/// <summary>
///     One run as a UI sees it: its status, the folder and step file names it reads off disk,
///     the step that comes next and an optional message.
/// </summary>
public sealed record RunLive(
    string? RunId,
    string Status,
    string? RunFolder,
    IReadOnlyList<string> Steps,
    int NextStep,
    string? Message
);
