namespace BridaVan.McpServer.Tools;

#region DreamingResults

/// <summary>
/// Status snapshot of the improvement analysis. Problem is nullable and may be absent when nothing
/// went wrong.
/// </summary>
public sealed record DreamingStatus(
    bool Enabled,
    string State,
    int RunsToAnalyze,
    bool Ready,
    string Progress,
    int Proposals,
    string Notice,
    string? Problem);

#endregion

#region DreamingItem

/// <summary>
/// One proposed edit: Before and After hold the text around the change in File.
/// </summary>
public sealed record DreamingItem(
    string Id,
    string Kind,
    string File,
    string Before,
    string After,
    string Why,
    string Test);

#endregion
