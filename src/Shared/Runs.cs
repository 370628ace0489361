using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared
{
    /// <summary>The section of the configuration kept under the "runs" key.</summary>
    [ConfigKey("runs")]
    public sealed record RunsConfig : IConfigPart<BridaVanConfig>;

    /// <summary>Which model the automations' runs use. Empty fields fall back to the global model.</summary>
    [ConfigKey("model")]
    [Scopes(PersistenceScope.Organization, PersistenceScope.Machine, PersistenceScope.File, PersistenceScope.User, Default = PersistenceScope.Machine)]
    public sealed record RunModelConfig : IConfigPart<RunsConfig>, IValidatableObject
    {
        /// <summary>The provider, by its name in <see cref="ProvidersConfig.Definitions" />; empty takes the global model's.</summary>
        [Description("The provider, by its name in providers; empty takes the global model's.")]
        [RegularExpression("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", ErrorMessage = "must be a provider's name in kebab case, such as azure-prod")]
        public string? Provider { get; init; }

        /// <summary>The model id; empty takes the global model's.</summary>
        [Description("The model id; empty takes the global model's.")]
        public string? ModelId { get; init; }

        /// <summary>The choice these settings make, as a provider and a model id.</summary>
        public ModelSelection Selection => new() { Provider = Provider, ModelId = ModelId };

        /// <summary>For the built-in provider, replaces the model id with the current model it stands for; otherwise returns these settings unchanged.</summary>
        public IBridaVanConfig Normalize()
        {
            // Only the built-in provider's ids are resolved to their current model; ids for other
            // providers are kept as written. The record is copied only when the id actually
            // changes, so a settled choice returns the same instance.
            return Provider == "bridavan" && BridaVanModels.Current(ModelId) is { } current && current != ModelId ? this with { ModelId = current } : this;
        }

        /// <summary>
        /// Model ids are checked against the hosted list, with the rule chosen by whether the
        /// provider is the built-in one; an empty provider counts as not built-in here.
        /// </summary>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // The check keys on the provider's literal name, so a provider elsewhere named
            // "bridavan" is treated the same way.
            return HostedModels.Check(Provider == "bridavan", ModelId);
        }
    }
}
