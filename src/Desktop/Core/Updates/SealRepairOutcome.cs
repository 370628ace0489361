namespace BridaVan.Desktop.Core.Updates;

/// <summary>
/// Result of checking an update's signature seal, and of repairing it when that was attempted.
/// </summary>
public enum SealRepairOutcome {
    Skipped,
    Valid,
    Repaired,
    StillInvalid,
    Modified,
    NotWritable,
    Failed,
}
