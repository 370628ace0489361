using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace BridaVan.Configuration;

/// <summary>
/// The model a use case asks for, by its provider and model id; a use case with nothing set asks for the global model.
/// </summary>
public sealed record ModelSelection : IBridaVanConfig
{
    /// <summary>
    /// The provider built into the program.
    /// </summary>
    public const string BuiltInProvider = "bridavan";

    /// <summary>
    /// The provider, by its name; empty takes the global model's.
    /// </summary>
    [Description("The provider, by its name in providers; empty takes the global model's.")]
    [RegularExpression(
        "^[a-z][a-z0-9]*(-[a-z0-9]+)*$",
        ErrorMessage = "must be a provider's name in kebab case, such as azure-prod")]
    public string? Provider { get; init; }

    /// <summary>
    /// The model id; empty takes the global model's.
    /// </summary>
    [Description("The model id; empty takes the global model's.")]
    public string? ModelId { get; init; }

    /// <summary>
    /// The model a use case asks for, with the empty ends taken from <paramref name="fallback"/>.
    /// </summary>
    public ModelSelection Over(ModelSelection fallback)
    {
        // A provider other than the fallback's keeps this selection whole, model id included, even
        // when that id is null; the same or no provider takes the fallback's provider and fills
        // only a missing model id.
        return Provider is not null && Provider != fallback.Provider
            ? this
            : new ModelSelection { Provider = fallback.Provider, ModelId = ModelId ?? fallback.ModelId };
    }
}
