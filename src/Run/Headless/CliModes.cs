namespace BridaVan.Run.Headless;

/// <summary>
/// How the choice between the interactive and the CI presentation is made.
/// </summary>
/// <remarks>
/// <c>--ci</c> and <c>--interactive</c> override detection; otherwise a set <c>CI</c> variable
/// or a redirected standard stream selects the CI presentation.
/// </remarks>
internal static class CliModes
{
    /// <summary>
    /// The presentation the CLI shows its answers in; pure over its inputs so every combination
    /// is testable.
    /// </summary>
    public static CliMode Resolve(bool forceCi, bool forceInteractive, string? ciVariable, bool inputRedirected, bool outputRedirected)
    {
        // '--ci' beats '--interactive' when both are given: CI is the conservative presentation, and either
        // flag already replaces detection.
        if (forceCi)
        {
            return CliMode.Ci;
        }

        if (forceInteractive)
        {
            return CliMode.Interactive;
        }

        if (!string.IsNullOrEmpty(ciVariable))
        {
            return CliMode.Ci;
        }

        // A terminal on both ends: neither standard stream redirected.
        return inputRedirected || outputRedirected
            ? CliMode.Ci
            : CliMode.Interactive;
    }

    /// <summary>
    /// Whether colour may be used; only the interactive presentation does, and never where
    /// <c>NO_COLOR</c> is set.
    /// </summary>
    public static bool UseColor(CliMode mode, bool noColorFlag, string? noColorVariable)
    {
        // Any non-empty NO_COLOR disables colour, whatever its value.
        return mode == CliMode.Interactive && !noColorFlag && string.IsNullOrEmpty(noColorVariable);
    }
}
