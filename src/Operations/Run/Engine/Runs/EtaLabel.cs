namespace BridaVan.Operations.Run.Engine.Runs;

/// <summary>The projected-duration ("~") label for the report header: at least one second.</summary>
public static class EtaLabel
{
    public static string Format(TimeSpan eta)
    {
        // Anything under one second, including zero and negative values, shows as ~1s.
        if (eta < TimeSpan.FromSeconds(1)) return "~1s";
        if (eta < TimeSpan.FromMinutes(1)) return $"~{(int)eta.TotalSeconds}s";
        var minutes = (int)eta.TotalMinutes;
        // Minutes come from the total, so 90 minutes 5 seconds prints ~90m 5s rather than wrapping
        // into hours.
        var seconds = eta.Seconds;
        return seconds == 0 ? $"~{minutes}m" : $"~{minutes}m {seconds}s";
    }
}
