namespace BridaVan.Shared.Analytics;

/// <summary>
/// DO_NOT_TRACK: a non-empty, non-zero environment value is a user's refusal
/// to be tracked.
/// </summary>
public static class AnalyticsDoNotTrack
{
    public const string Variable = "DO_NOT_TRACK";

    public static bool IsSet(Func<string, string?>? environment = null)
    {
        // The injectable reader lets tests supply the environment; the default is the process
        // environment.
        var read = environment ?? Environment.GetEnvironmentVariable;
        var value = read(Variable);
        // Empty or exactly "0" means not set; any other value, including "false", counts as a
        // refusal.
        return value is { Length: > 0 } && value != "0";
    }
}
