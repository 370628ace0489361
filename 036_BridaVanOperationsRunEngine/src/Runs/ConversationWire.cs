namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// String values used on the wire for conversation phases; they must match what readers expect.
/// </summary>
public static class ConversationWire
{
  public const string PhaseKindTest = "test";
  public const string PhaseStatusBlocked = "blocked";
}
