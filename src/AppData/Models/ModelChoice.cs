
namespace BridaVan.AppData.Models;

/// <summary>
/// Which model to run with, for one command or a plan's <c>model</c> field: a Hub model
/// addressed by its hub id, or a configured model that travels as a <see cref="ModelSpec"/>.
/// </summary>
public abstract record ModelChoice
{
    /// <summary>What the client noticed on the way here, surfaced to the operator; empty when nothing.</summary>
    public string Notice { get; init; }

    /// <summary>No per-command choice; the client and its configured defaults decide.</summary>
    public sealed record SameAsRun : ModelChoice;

    /// <summary>A model in the current Hub catalog, by its hub id.</summary>
    public sealed record Hosted(string ModelId) : ModelChoice;

    /// <summary>One of the operator's own models.</summary>
    public sealed record Own(ModelSpec Spec) : ModelChoice;
}
