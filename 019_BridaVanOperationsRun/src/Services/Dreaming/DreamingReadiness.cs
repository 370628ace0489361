namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// How close a project is to having enough run history for Dreaming.
/// </summary>
/// <param name="CompletedRuns">Runs that completed.</param>
public sealed record DreamingReadiness(int CompletedRuns)
{
    /// <summary>
    /// How many completed runs a project needs before a Dreaming session can be started.
    /// </summary>
    public const int MinimumCompletedRuns = 3;

    public bool IsReady => CompletedRuns >= MinimumCompletedRuns;

    /// <summary>
    /// The user-facing progress line, or <c>null</c> once there are enough runs.
    /// </summary>
    public string? Message
    {
        get
        {
            if (IsReady)
                return null;

            // Positive here because IsReady is false; e.g. 1 completed run leaves 2, giving "1 of
            // 3 runs — … after 2 more completed runs."
            var remaining = MinimumCompletedRuns - CompletedRuns;
            var wait = remaining == 1 ? "the next completed run" : $"{remaining} more completed runs";
            return $"{CompletedRuns} of {MinimumCompletedRuns} runs — Dreaming session can be started after {wait}.";
        }
    }
}
