namespace BridaVan.Operations.Run.Services.Dreaming;

/// <summary>
/// Whether a project has enough recorded experience to open a Dreaming session.
/// Pure: the caller supplies the completed-run count, so this decides nothing on its own.
/// </summary>
/// <param name="CompletedRuns">How many complete, finished runs the project has recorded.</param>
public sealed record DreamingReadiness(int CompletedRuns)
{
    /// <summary>How many recorded runs Dreaming works from.</summary>
    public const int MinimumCompletedRuns = 3;

    /// <summary>True once the project has at least <see cref="MinimumCompletedRuns"/> completed runs.</summary>
    public bool IsReady => CompletedRuns >= MinimumCompletedRuns;

    /// <summary>
    /// The user-facing reason a session cannot be opened yet, or <c>null</c> when it can.
    /// </summary>
    public string? Message => IsReady
        ? null
        : $"{CompletedRuns} of {MinimumCompletedRuns} runs — Dreaming session can be started after {This()}.";

    /// <summary>
    /// Only reached when not ready, so the difference is at least 1; for example 1 completed run
    /// gives "2 more completed runs".
    /// </summary>
    private string This() => (MinimumCompletedRuns - CompletedRuns) switch
    {
        1 => "the next completed run",
        var more => $"{more} more completed runs",
    };
}
