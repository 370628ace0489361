using System.Collections.Immutable;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using BridaVan.Configuration;
using BridaVan.Persistence;

namespace BridaVan.Shared
{
    /// <summary>
    /// <para>What an automation points its model at: every provider the operator has defined, by name, as a list so the app can render them all as rows without naming any particular one.</para>
    /// <para>Each run then chooses which of them answers; see <see cref="RunModelConfig" />. Providers are kept at the organization or at the machine, the machine by default.</para>
    /// </summary>
    [ConfigKey("providers")]
    [Scopes(PersistenceScope.Organization, PersistenceScope.Machine, PersistenceScope.User, Default = PersistenceScope.Machine)]
    public sealed partial record ProvidersConfig : IConfigPart<BridaVanConfig>, IValidatableObject
    {
        /// <summary>The providers the operator has defined, by name.</summary>
        [Description("The model providers by name; 'bridavan' is built in.")]
        [Inline]
        public IReadOnlyDictionary<string, ProviderDefinition> Definitions { get; init; } = new Dictionary<string, ProviderDefinition>();

        /// <summary>The named definition, or, for the built-in name, its entry if the operator supplied one.</summary>
        /// <param name="name">The provider's name.</param>
        /// <returns>The definition, or null if no such provider is defined.</returns>
        /// <remarks>The built-in definition comes from here rather than from the defaults, so an operator who writes an entry under the built-in name keeps it, and one who never does gets a fresh built-in definition.</remarks>
        public ProviderDefinition? Find(string name) => name == BuiltIn ? Definitions.GetValueOrDefault(BuiltIn) ?? new BridaVanProvider() : Definitions.GetValueOrDefault(name);

        /// <summary>
        /// Runs after the providers section changes, carrying each definition's host settings
        /// across from the previous section where its name already existed.
        /// </summary>
        public IBridaVanConfig AfterChangeFrom(IBridaVanConfig previous, DateTimeOffset now)
        {
            if (previous is not ProvidersConfig before)
            {
                // With no previous providers section to compare against, there are no earlier
                // definitions to carry anything from.
                return this;
            }
            // Each definition is matched by name to the previous one; a name that is new gets null
            // as its earlier definition.
            var definitions = Definitions.ToDictionary(d => d.Key, d => ProviderHosts.KeepWithHost(d.Value, before.Definitions.GetValueOrDefault(d.Key)));
            // A new record is built only when at least one definition came back as a different
            // instance, so an unchanged section keeps its identity and does not look changed.
            return definitions.Any(d => !ReferenceEquals(d.Value, Definitions[d.Key])) ? this with { Definitions = definitions } : this;
        }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // An entry under the built-in name may only hold the built-in kind, since Find hands
            // that entry back as the built-in provider.
            if (Definitions.GetValueOrDefault(BuiltIn) is { } builtIn && builtIn is not BridaVanProvider)
            {
                yield return new ValidationResult("'bridavan' is the built-in provider (BridaVan Inference) and holds only its tuning; give yours another name", ["Definitions"]);
            }
            // The reverse rule: the built-in kind under any other name is reported once per
            // offending name, so several mistakes all show at once.
            foreach (var bridaVanNamed in Definitions.Where(d => d.Key != BuiltIn && d.Value is BridaVanProvider).Select(d => d.Key))
            {
                yield return new ValidationResult($"'{bridaVanNamed}' is of kind bridavan, which only the built-in provider '{BuiltIn}' is", ["Definitions"]);
            }
        }
    }

    /// <summary>A provider reached over Anthropic's Claude API, directly or through a proxy.</summary>
    [ConfigVariant("anthropic")]
    public sealed record AnthropicProvider : ProviderDefinition
    {
        /// <summary>The API's base URL, for routing the Claude API through a proxy, gateway or regional endpoint; empty goes to Anthropic's own API.</summary>
        [Description("The base URL of the API; none uses Anthropic's own.")]
        [Url(ErrorMessage = "must be a URL such as https://host:443")]
        public string? Endpoint
        {
            // Holds the normalized value stored by init, so the getter returns what the URL check
            // and callers see.
            get;
            init
            {
                var trimmed = value?.Trim().TrimEnd('/');
                // Blank or whitespace-only input becomes null, which means Anthropic's own API,
                // rather than an empty URL that would fail the URL check.
                field = trimmed is { Length: > 0 } ? trimmed : null;
            }
        }

        /// <summary>The key the API is called with; empty when Endpoint routes the call through a proxy that holds the credential.</summary>
        [Description("The API key.")]
        [Secret]
        public string? ApiKey { get; init; }
    }

    /// <summary>A provider reached over Google Cloud's Vertex AI.</summary>
    [ConfigVariant("vertex")]
    public sealed record VertexProvider : ProviderDefinition
    {
        /// <summary>The hosted Claude target this kind serves (see <see cref="ProviderDefinition.Tab" />).</summary>
        [JsonIgnore]
        public override ModelBridgeTarget Tab => ModelBridgeTarget.Vertex;

        /// <summary>The Google Cloud project enabled for Claude.</summary>
        [Description("The Google Cloud project with Claude enabled.")]
        [Host]
        public required string Project { get; init; }

        /// <summary>The Vertex AI location, where requests are processed.</summary>
        [Description("The Vertex AI location, where requests are processed.")]
        [Host]
        public required string Location { get; init; }

        /// <summary>The credentials file; empty uses this computer's login with Google's tools.</summary>
        [Description("The Google credentials JSON; none uses this computer's Google login.")]
        [Secret]
        public string? Credentials { get; init; }
    }
}
