namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Percent and Eta stay null when the work cannot estimate them.
/// </summary>
public sealed record DreamProgress(
    string Phase,
    string Detail,
    int? Percent = null,
    TimeSpan? Eta = null);
