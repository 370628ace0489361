namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
/// What one model call over a test's conversation works from.
/// </summary>
internal sealed record ReportEvidence(
    string Text,
    bool FromNotes,
    IReadOnlyList<SliceScreenshot> Screenshots)
{
    /// <summary>The evidence a conversation slice gives.</summary>
    public static ReportEvidence Of(ConversationSlice slice) =>
        new(slice.Transcript, FromNotes: false, slice.Screenshots);
}
