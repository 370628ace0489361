using System.Globalization;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared;

/// <summary>
///     Reads the <b>pre-catalog</b> model-provider settings shape so an upgrading operator's
///     configuration survives the move to the catalog model. The agent and the agent base share
///     one host context (shared configuration, storage and secure storage), but each only
///     configures its own services — so without a shared reader the agent settings dialog would be
///     stuck on its empty form after an upgrade until the operator re-entered every field by hand.
///     The old shape: a <i>tab</i> decides the provider (everything but Vertex is OpenAI-compatible),
///     the endpoint keys read provider-private, image and context tuning read provider-agnostic,
///     plus one encrypted key per provider. Feature agents stored the same fields under a
///     <c>reporting_</c> / <c>dreaming_</c> / <c>reviewer_</c> / <c>generation_</c> prefix. This type
///     translates that surface into a <see cref="Model" /> per feature; it never writes storage.
///     Removable outright once the deprecation window closes: delete this type and its callers'
///     migration branches and the shape is gone. <see cref="AllPrefixes" /> names the prefixes the
///     legacy shape lives under.
/// </summary>
public static class ModelLegacyKeys
{
    /// <summary>
    ///     The default (plain) feature's prefix, then one per feature, in catalog row order:
    ///     reporting, in-flight guidance, dreaming, forged tools.
    /// </summary>
    public static IEnumerable<string> AllPrefixes => new[] { string.Empty }
        .Concat(Features.Select(f => f.Prefix))
        .ToList();

    // Provider-private endpoint shape.
    public const string Provider = "model_provider";
    public const string ModelId = "model_provider_model_id";
    public const string Endpoint = "model_provider_endpoint";
    /// <summary>
    /// The API key is read from secure storage, which is why LocalKeysOf leaves it out.
    /// </summary>
    public const string ApiKey = "model_provider_api_key";

    // Provider-agnostic tuning.
    public const string CoordinateSystem = "model_provider_coordinate_system";
    public const string MaxImageEdge = "model_provider_max_image_edge";
    public const string NativeScreenshot = "model_provider_native_screenshot";
    public const string MaxInputTokens = "model_provider_max_input_tokens";
    public const string TruncationThreshold = "model_provider_truncation_threshold";

    /// <summary>
    /// This key holds the stored tab name, "airgap" or "azure". Any other value means Other.
    /// </summary>
    public const string BridgeTarget = "model_provider_bridge_target";
    public const string VertexProject = "model_provider_vertex_project";
    public const string VertexLocation = "model_provider_vertex_location";
    public const string VertexCredentials = "model_provider_vertex_credentials";

    /// <summary>
    ///     The orchestrating model of a provider-assisted agent, under the same prefix rules as the
    ///     provider endpoint.
    /// </summary>
    public const string BridaVanModelId = "bridavan_model_id";

    /// <summary>
    /// The comparison ignores case, so "TRUE" enables native screenshots. "1", "yes" or a missing
    /// value leave them off.
    /// </summary>
    private const string Yes = "true";

    /// <summary>Every local (non-secret) legacy key of a target with the given storage prefix.</summary>
    public static IReadOnlyList<string> LocalKeysOf(string prefix) =>
        new[] { Provider, ModelId, Endpoint, CoordinateSystem, MaxImageEdge, NativeScreenshot,
                MaxInputTokens, TruncationThreshold, BridgeTarget, VertexProject, VertexLocation }
            .Select(k => prefix + k).ToList();

    /// <summary>The secret legacy keys of a target: its API key and Vertex service-account credentials.</summary>
    public static IReadOnlyList<string> SecureKeysOf(string prefix) =>
        new[] { prefix + ApiKey, prefix + VertexCredentials };

    /// <summary>
    ///     The storage prefix of each known feature (anything else is the default). A profile that
    ///     filled one of these in before it became a feature would otherwise go silent.
    /// </summary>
    public static IReadOnlyList<(string Prefix, string Feature)> Features { get; } =
        new[]
        {
            ("reporting_", "reporting"),
            ("reviewer_", "in-flight-guidance"),
            ("dreaming_", "dreaming"),
            ("generation_", "forge")
        };

    /// <summary>
    ///     The legacy configuration of one target, read generically, or <c>null</c> when it has none.
    /// </summary>
    /// <param name="local">The prefixed non-secret values (plain storage).</param>
    /// <param name="secure">The prefixed secrets (secure storage).</param>
    /// <param name="prefix">The legacy key prefix: empty for the default feature, <c>&lt;feature&gt;_</c> otherwise.</param>
    public static async Task<Model?> ReadAsync(ILocalStorage local, ISecureStorage secure, string prefix)
    {
        // The prefix is applied here, so callers pass the bare key constants. Whitespace-only
        // values count as missing.
        async Task<string?> ReadLocal(string key) => Blank(await local.GetAsync(prefix + key).ConfigureAwait(false));
        async Task<string?> ReadSecure(string key) => Blank(await secure.GetAsync(prefix + key).ConfigureAwait(false));

        // The model id is read independently of the provider shape, so it survives even when no
        // definition can be built.
        var id = await ReadLocal(ModelId).ConfigureAwait(false);
        var definition = await DefinitionAsync(ReadLocal, ReadSecure).ConfigureAwait(false);
        var tuning = await TuningAsync(ReadLocal).ConfigureAwait(false);

        // A target counts as unconfigured only when no provider shape, no model id and no tuning
        // value survive. A lone model id or a single tuning value still yields a Model, with a
        // null Definition.
        if (definition is null && id is null && tuning == new TuningConfig())
        {
            return null;
        }

        // A Vertex definition forces the Vertex tab whatever the bridge target says. Otherwise a
        // missing or unrecognised stored tab falls to Other, which leaves the definition
        // untouched.
        var tab = TabOf(definition, await ReadLocal(BridgeTarget).ConfigureAwait(false));
        return new Model(tab, OnTab(tab, definition), id, tuning);
    }

    // Only the provider-assistant tabs dispatch through the endpoint keys; Vertex (and the
    // default for a stored tab no known build wrote) reach only Model ID, so they pass through.
    private static ProviderDefinition? OnTab(ModelBridgeTarget tab, ProviderDefinition? definition)
    {
        // A definition with no endpoint passes through unchanged even on the AirGap or Azure tab.
        // A Vertex definition never gets here, because TabOf always gives it the Vertex tab.
        if ((tab is ModelBridgeTarget.AirGap or ModelBridgeTarget.Azure)
            && ProviderHosts.EndpointOf(definition) is { } endpoint)
        {
            // The stored wire family (Anthropic-native vs OpenAI-compatible) is the protocol axis
            // of the new endpoint object.
            var protocol = definition is AnthropicProvider
                ? ModelProtocol.Anthropic
                : ModelProtocol.OpenAiCompatible;

            // The key read from the provider's secure slot moves onto the new endpoint object, so
            // the secret is not re-entered.
            var apiKey = ProviderHosts.ApiKeyOf(definition);

            return tab == ModelBridgeTarget.AirGap
                ? new AirGapProvider { Endpoint = endpoint, ApiKey = apiKey, Protocol = protocol }
                : new AzureProvider { Endpoint = endpoint, ApiKey = apiKey, Protocol = protocol };
        }

        // Every other tab returns the legacy definition as read, including null.
        return definition;
    }

    private static async Task<ProviderDefinition?> DefinitionAsync(
        Func<string, Task<string?>> local,
        Func<string, Task<string?>> secure)
    {
        // The endpoint is read once, before the switch, and goes unused on the Vertex arm.
        var endpoint = await local(Endpoint).ConfigureAwait(false);
        // Provider names match case-insensitively, and unknown names give null. Each arm awaits
        // its secure read only when it matches, so other providers' secrets are never fetched.
        return (await local(Provider).ConfigureAwait(false))?.ToLowerInvariant() switch
        {
            "anthropic" => new AnthropicProvider { Endpoint = endpoint, ApiKey = await secure(ApiKey).ConfigureAwait(false) },
            "openai" => new OpenAiProvider { Endpoint = endpoint, ApiKey = await secure(ApiKey).ConfigureAwait(false) },
            "openaicompatible" => endpoint is null
                ? null
                : new OpenAiCompatibleProvider { Endpoint = endpoint, ApiKey = await secure(ApiKey).ConfigureAwait(false) },
            "vertex" => (await local(VertexProject).ConfigureAwait(false),
                         await local(VertexLocation).ConfigureAwait(false)) is ({ } project, { } location)
                ? new VertexProvider
                {
                    Project = project,
                    Location = location,
                    Credentials = await secure(VertexCredentials).ConfigureAwait(false)
                }
                : null,
            _ => null
        };
    }

    private static async Task<TuningConfig> TuningAsync(Func<string, Task<string?>> local)
    {
        var tuning = new TuningConfig();

        tuning = tuning with { Image = new ImageConfig
        {
            MaxEdge = Positive(await local(MaxImageEdge).ConfigureAwait(false)),
            NativeScreenshot = (await local(NativeScreenshot).ConfigureAwait(false))
                ?.Equals(Yes, StringComparison.OrdinalIgnoreCase) ?? false,
            CoordinateSystem = GridOf(await local(CoordinateSystem).ConfigureAwait(false))
        } };

        tuning = tuning with { Context = new ContextConfig
        {
            MaxInputTokens = Positive(await local(MaxInputTokens).ConfigureAwait(false)),
            TruncationThreshold = Fraction(await local(TruncationThreshold).ConfigureAwait(false))
        } };

        return tuning;
    }

    /// <summary>
    /// For example, " gpt-4o " becomes "gpt-4o", and "   " becomes null.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static ModelBridgeTarget TabOf(ProviderDefinition? definition, string? stored) =>
        definition is VertexProvider
            ? ModelBridgeTarget.Vertex
            : stored?.ToLowerInvariant() switch
            {
                "airgap" => ModelBridgeTarget.AirGap,
                "azure" => ModelBridgeTarget.Azure,
                _ => ModelBridgeTarget.Other
            };

    // The legacy wire values of the coordinate system, case-insensitive; anything else is Auto.
    private static CoordinateGrid GridOf(string? stored) =>
        stored?.ToLowerInvariant() switch
        {
            "pixel" => CoordinateGrid.Pixel,
            "grid1000" => CoordinateGrid.Grid1000,
            "normalized" => CoordinateGrid.Normalized,
            _ => CoordinateGrid.Auto
        };

    /// <summary>
    /// Values like "2048" give 2048. Values like "0", "-5", "12.5", "1,024", or anything past int
    /// range give null, which leaves the limit unset.
    /// </summary>
    private static int? Positive(string? stored) =>
        int.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;

    // (0, 1]: above zero, at most one.
    private static double? Fraction(string? stored) =>
        double.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        && value > 0
        && value <= 1
            ? value
            : null;

    /// <summary>
    ///     A legacy configuration expressed in today's own vocabulary — a
    ///     <see cref="ProviderDefinition" />, its resolved <see cref="TuningConfig" />, and the
    ///     model id picked there.
    /// </summary>
    /// <param name="Tab">Which tab the operator had on.</param>
    /// <param name="Definition">
    ///     What they reached it at, or <c>null</c> when every endpoint-shape value was empty.
    /// </param>
    /// <param name="Id">The model id they had picked there.</param>
    /// <param name="Tuning">Their resolved, keys-and-defaults tuning of that tab.</param>
    public sealed record Model(
        ModelBridgeTarget Tab,
        ProviderDefinition? Definition,
        string? Id,
        TuningConfig Tuning);
}
