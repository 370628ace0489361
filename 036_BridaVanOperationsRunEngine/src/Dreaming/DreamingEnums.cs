namespace BridaVan.Operations.Run.Engine.Dreaming;

public enum DreamAdvisoryCategory
{
  Tool,
  Sdk,
  Infrastructure,
  Other
}

public enum EditKind
{
  Append,
  Refine
}

/// <summary>
/// Pending means the effect of the edit has not yet been judged.
/// </summary>
public enum EditOutcome
{
  Pending,
  Helped,
  Hurt,
  Inconclusive
}

public enum ObservationKind
{
  Worked,
  Loop,
  Obstacle,
  Recovery
}

public enum ProposalTarget
{
  Rules,
  Ui,
  Setup,
  Teardown,
  Procedure,
  TestDefinition
}
