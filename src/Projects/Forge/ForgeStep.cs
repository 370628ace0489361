namespace BridaVan.Projects.Forge;

/// <summary>
/// Verifying may lead to NeedsAnswers, Rejected or Generating; Saved, Discarded and Failed end a
/// run.
/// </summary>
public enum ForgeStep
{
    Verifying,
    NeedsAnswers,
    Rejected,
    Generating,
    Done,
    Saved,
    Discarded,
    Failed,
}
