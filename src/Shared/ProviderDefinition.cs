using System.ComponentModel;
using System.Text.Json.Serialization;
using BridaVan.Configuration;

namespace BridaVan.Shared;

/// <summary>
/// Tab is derived from the record's type and JsonIgnore keeps it out of the JSON.
/// </summary>
[Replace]
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[Description("The provider's kind: bridavan, airgap, azure, vertex, anthropic, openai or openai-compatible.")]
public abstract record ProviderDefinition : IBridaVanConfig
{
    /// <summary>
    /// Starts as a new TuningConfig, so a record built without setting Tuning still has one.
    /// </summary>
    readonly TuningConfig tuning = new();

    [JsonIgnore]
    public virtual ModelBridgeTarget Tab => ModelBridgeTarget.Other;

    public TuningConfig Tuning { get => tuning; init => tuning = value; }
}
