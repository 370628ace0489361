using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Operations.Run.Engine.Configuration;

/// <summary>
/// Runtime settings for the engine's custom tools.
/// </summary>
[ConfigKey("customTools")]
[Scopes(new[] { PersistenceScope.Project, PersistenceScope.UserHome }, Default = PersistenceScope.UserHome)]
public sealed record CustomToolsConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>The NuGet timeout used when none is configured.</summary>
    public const int DefaultNugetTimeoutMs = 120_000;

    /// <summary>
    /// How long a tool's NuGet packages may take to resolve, in milliseconds.
    /// </summary>
    /// <remarks>
    /// The first load of a tool that depends on a package must fetch it; the default gives a cold fetch two minutes.
    /// </remarks>
    [Range(1, int.MaxValue)]
    [Description("How long the NuGet packages of the custom tools may take to resolve, in milliseconds.")]
    public int NugetTimeoutMs { get; init; } = DefaultNugetTimeoutMs;
}
