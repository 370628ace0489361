namespace BridaVan.AppData.Models;

/// <summary>
/// Which model a run uses, and how its conversation is summarized: a Hub model by id, or one of
/// the operator's own models (<see cref="ModelChoice.Own"/>) together with its truncation settings.
/// </summary>
public sealed record RunModelChoice(
    string HubModelId,
    ModelSpec Byom,
    TruncationSpec Truncation
);
