namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>
/// Phase kind and status strings as they appear in the conversation record; changing them changes
/// stored values.
/// </summary>
public static class ConversationWire
{
    public const string PhaseKindTest = "test";
    public const string PhaseStatusBlocked = "blocked";
    public const string PhaseStatusSkipped = "skipped";
}
