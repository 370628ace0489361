namespace BridaVan.McpServer.Tools;

#region ListTestPlanResults

/// <summary>
/// Summary row per plan; counts only, with Problem nullable for plans that read normally.
/// </summary>
public sealed record PlanEntry(
    string Name,
    int Tests,
    int Devices,
    string? Problem);

#endregion

#region CompletePlanResults

/// <summary>
/// Full plan contents, carrying names instead of counts plus a Revision string.
/// </summary>
public sealed record PlanRead(
    string Name,
    IReadOnlyList<string> Tests,
    IReadOnlyList<string> Devices,
    string Revision);

#endregion
