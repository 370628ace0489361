using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
///     <para el="__Providers.root"><para>A section's provider: one of its <see cref="Definitions">definitions</see>.</para></para>
/// </summary>
/// <remarks>
///     Named, so a section keeps a provider per key and switches with a one-key change; <c>bridavan</c> seeds its
///     default. Each variant subsets this shape, stripping fields it doesn't apply. Every provider takes a
///     <see cref="Tuning" />, one shape, defaults elsewhere.
/// </remarks>
[Replace]
[Description("The provider's kind: bridavan, airgap, azure, vertex, anthropic, openai or openai-compatible.")]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
public abstract record ProviderDefinition : IBridaVanConfig
{
    /// <summary>
    ///     <para el="__ProviderDefinition.Tab">which menu tab this provider's model lives under</para>
    /// </summary>
    [JsonIgnore]
    public virtual ModelBridgeTarget Tab => ModelBridgeTarget.Other;

    /// <summary>
    ///     <para el="__ProviderDefinition.Tuning">provider-level settings inherited by its models</para>
    /// </summary>
    public TuningConfig Tuning { get; init; } = new();
}

/// <summary>
///     <para el="__BridaVanProvider.root">the hosted BridaVan API</para>
/// </summary>
[ConfigVariant("bridavan")]
public sealed record BridaVanProvider : ProviderDefinition;

/// <summary>
///     <para el="__AirGapProvider.root">an AirGap Hosting</para>
/// </summary>
[ConfigVariant("airgap")]
public sealed record AirGapProvider : ProviderDefinition
{
    /// <inheritdoc />
    [JsonIgnore]
    public override ModelBridgeTarget Tab => ModelBridgeTarget.AirGap;

    /// <summary>
    ///     <para el="__AirGapProvider.Endpoint">the hosting's base URL</para>
    /// </summary>
    [Description("The base URL of the AirGap Hosting's API.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint
    {
        get;
        init => field = value.Trim().TrimEnd('/');
    }

    /// <summary>
    ///     <para el="__AirGapProvider.ApiKey">its API key, if any</para>
    /// </summary>
    [Description("The API key, if the hosting asks for one.")] [Secret]
    public string? ApiKey { get; init; }

    /// <summary>
    ///     <para el="__AirGapProvider.Protocol">the model's wire protocol</para>
    /// </summary>
    [Description("The API its models speak: anthropic for Claude, openai-compatible for the others.")]
    public ModelProtocol Protocol { get; init; } = ModelProtocol.OpenAiCompatible;
}

/// <summary>
///     <para el="__AzureProvider.root">a Foundry resource</para>
/// </summary>
[ConfigVariant("azure")]
public sealed record AzureProvider : ProviderDefinition
{
    /// <inheritdoc />
    [JsonIgnore]
    public override ModelBridgeTarget Tab => ModelBridgeTarget.Azure;

    /// <summary>
    ///     <para el="__AzureProvider.Endpoint">the resource's endpoint</para>
    /// </summary>
    [Description("The Foundry resource's endpoint: ending in /anthropic for Claude, /openai/v1 for the others.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint
    {
        // Trimmed of spaces and trailing slashes, so the endpoint ends exactly in its path, as
        // /anthropic or /openai/v1.
        get;
        init => field = value.Trim().TrimEnd('/');
    }

    /// <summary>
    ///     <para el="__AzureProvider.ApiKey">its API key</para>
    /// </summary>
    [Description("The resource's API key.")]
    [Secret]
    public string? ApiKey { get; init; }

    /// <summary>
    ///     <para el="__AzureProvider.Protocol">the model's wire protocol</para>
    /// </summary>
    [Description("The API its models speak: anthropic for Claude, openai-compatible for the others.")]
    public ModelProtocol Protocol { get; init; } = ModelProtocol.OpenAiCompatible;
}

/// <summary>
///     <para el="__OpenAiProvider.root">your own OpenAI key</para>
/// </summary>
[ConfigVariant("openai")]
public sealed record OpenAiProvider : ProviderDefinition
{
    /// <summary>
    ///     <para el="__OpenAiProvider.Endpoint">the base URL</para>
    /// </summary>
    [Description("The base URL of the API; none uses OpenAI's own.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public string? Endpoint
    {
        // Unlike the other variants this endpoint is optional.
        get;
        init
        {
            // Null passes through as null; otherwise spaces and trailing slashes go.
            var endpoint = value?.Trim().TrimEnd('/');
            // An endpoint that trims to nothing, such as " / ", becomes null, so a blank value
            // falls back to OpenAI's own URL rather than failing the URL check.
            field = endpoint is { Length: > 0 } ? endpoint : null;
        }
    }

    /// <summary>
    ///     <para el="__OpenAiProvider.ApiKey">the key</para>
    /// </summary>
    [Description("The API key.")]
    [Secret]
    public string? ApiKey { get; init; }
}

/// <summary>
///     <para el="__OpenAiCompatibleProvider.root">any OpenAI-compatible endpoint</para>
/// </summary>
[ConfigVariant("openai-compatible")]
public sealed record OpenAiCompatibleProvider : ProviderDefinition
{
    /// <summary>
    ///     <para el="__OpenAiCompatibleProvider.Endpoint">the base URL</para>
    /// </summary>
    [Description("The base URL of the provider's API.")]
    [Url(ErrorMessage = "must be a URL such as https://host:443")]
    public required string Endpoint
    {
        get;
        init => field = value.Trim().TrimEnd('/');
    }

    /// <summary>
    ///     <para el="__OpenAiCompatibleProvider.ApiKey">the key</para>
    /// </summary>
    [Description("The API key.")]
    [Secret]
    public string? ApiKey { get; init; }
}
