using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared;

/// <summary>
///     The <c>globalModel</c> part of the config: the provider and model used when a request names none.
/// </summary>
[ConfigKey(Key), Scopes(PersistenceScope.Config, PersistenceScope.User, PersistenceScope.Android, Default = PersistenceScope.User)]
public sealed record GlobalModelConfig : IConfigPart<BridaVanConfig>
{
    /// <summary>The config file's key for this part.</summary>
    public const string Key = "globalModel";

    /// <summary>The provider by its name in <c>providers</c>; <c>bridavan</c> names BridaVan Inference.</summary>
    [RegularExpression("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", ErrorMessage = "must be a provider's name in kebab case, such as azure-prod")]
    [Description("The provider, by its name in providers; 'bridavan' is BridaVan Inference.")]
    public string Provider { get; init; } = "bridavan";

    /// <summary>The model id; empty takes the provider's default model.</summary>
    [Description("The model id; empty takes the provider's default model.")]
    public string ModelId { get; init; }

    /// <summary>Whether BridaVan Inference serves this model, so whether <see cref="ModelId"/> names a model to check it.</summary>
    public bool OnInference => Provider == "bridavan";

    /// <summary>The two together, in the shape a caller sends a request with.</summary>
    public ModelSelection Selection => new() { Provider = Provider, ModelId = ModelId };

    /// <summary>A request's own model first, the config second: only the fields a request leaves empty take this part's.</summary>
    public ModelSelection Resolve(ModelSelection? selection) => selection?.Over(Selection) ?? Selection;

    /// <summary>
    ///     On BridaVan Inference, a model id that has a different current name is replaced by it; otherwise the part is
    ///     returned unchanged.
    /// </summary>
    public IBridaVanConfig Normalize()
    {
        // A null from Current means no newer name is known, so the id is kept. Comparing with the
        // current id makes an already current id return this same instance, not a copy. Ids of
        // other providers are never renamed.
        if (OnInference && BridaVanModels.Current(ModelId) is { } id && id != ModelId)
            return this with { ModelId = id };
        return this;
    }

    /// <inheritdoc />
    public IEnumerable<ValidationResult> Validate(ValidationContext validationContext) =>
        HostedModels.Check(OnInference, ModelId);
}

/// <summary>
///     Checks that a model served through BridaVan Inference is one of the models it offers.
/// </summary>
public static class HostedModels
{
    /// <summary>Whether <paramref name="modelId"/> may name an BridaVan Inference model; off BridaVan Inference nothing is checked.</summary>
    /// <param name="onInference">Whether BridaVan Inference serves the model.</param>
    /// <param name="modelId">The model a caller names.</param>
    /// <returns>The problems found, empty when the name is fine.</returns>
    public static IEnumerable<ValidationResult> Check(bool onInference, string? modelId)
    {
        // Nothing runs until the result is enumerated. A null id and any id off BridaVan Inference
        // always pass; otherwise the id must match an offered id exactly, including case.
        if (!onInference || modelId is null || BridaVanModels.All.Any(m => m.Id == modelId))
            yield break;

        // The message lists every offered id, joined by ", ", and names ModelId as the member so
        // the error attaches to that field.
        yield return new ValidationResult(
            $"must be one of {string.Join(", ", BridaVanModels.All.Select(m => m.Id))} on BridaVan Inference",
            [nameof(GlobalModelConfig.ModelId)]);
    }
}
