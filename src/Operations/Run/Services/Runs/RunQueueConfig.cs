using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared;

namespace BridaVan.Operations.Run.Services.Runs;

/// <summary>
/// The <c>queue</c> section: how many test-runs BridaVan Desktop runs at once.
/// </summary>
[ConfigKey("queue")]
[Scopes(PersistenceScope.User, PersistenceScope.Project, Default = PersistenceScope.Project)]
public sealed record RunQueueConfig : IConfigPart<RunsConfig>, IBridaVanConfig
{
    /// <summary>
    /// Used as the property initializer, so a section without a value runs two test-runs at once.
    /// </summary>
    public const int DefaultParallelLimit = 2;

    /// <summary>
    /// How many test-runs run at once; the rest wait their turn in the queue.
    /// </summary>
    [Description("How many runs BridaVan Desktop runs at the same time.")]
    [Range(1, int.MaxValue, ErrorMessage = "must be a whole number of at least 1")]
    [AppliesAfterRestart]
    public int ParallelLimit { get; init; } = DefaultParallelLimit;
}
