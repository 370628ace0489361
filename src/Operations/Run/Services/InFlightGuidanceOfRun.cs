using BridaVan.Operations.Run.Engine.Configuration;

namespace BridaVan.Operations.Run.Services;

/// <summary>Reads a run's <see cref="InFlightGuidanceConfig"/> from its project.</summary>
internal static class InFlightGuidanceOfRun
{
    /// <summary>The feature's name.</summary>
    public const string Feature = "In-Flight Guidance";

    /// <summary>Resolves the run's In-Flight Guidance config from its project.</summary>
    public static Task<InFlightGuidanceConfig> ConfigAsync(System.IServiceProvider services, Runs.Run run) =>
        Runs.RunProjectConfig.GetAsync<InFlightGuidanceConfig>(services, run.ProjectRoot);
}
