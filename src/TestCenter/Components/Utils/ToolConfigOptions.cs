using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Shared;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// For each plain text setting of a catalog tool, the values the tool itself offers to pick from, in the shape the
/// Tools page's configuration dialog reads. Only a tool type that can be built without arguments and answers for its
/// options is asked; anything else, or a tool that fails while answering, gives an empty result, so these are only
/// ever suggestions and a value they don't list stays usable.
/// </summary>
public static class ToolConfigOptions
{
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> For(ToolCatalogEntry? entry)
    {
        var type = entry?.Type;
        // The type must implement IConfigOptionsProvider and have a public parameterless
        // constructor, or Activator.CreateInstance could not build it; otherwise the result is
        // empty.
        if (type is null || !typeof(IConfigOptionsProvider).IsAssignableFrom(type) || type.GetConstructor(Type.EmptyTypes) is null)
        {
            return new Dictionary<string, IReadOnlyList<string>>();
        }

        Dictionary<string, IReadOnlyList<string>> options = new();

        try
        {
            // A fresh instance is built on every call, and its constructor runs inside the try so
            // a throwing constructor also ends in an empty result.
            var provider = (IConfigOptionsProvider)Activator.CreateInstance(type)!;

            foreach (var field in entry!.ConfigFields)
            {
                // Secret and other non-text fields are never asked for options.
                if (field.Kind == StoreToolConfigFieldKind.Text)
                {
                    var choices = provider.ConfigOptionsFor(field.Key);
                    // A null answer means no suggestions, so that key is left out of the result
                    // rather than mapped to null.
                    if (choices != null)
                    {
                        options[field.Key] = choices;
                    }
                }
            }
        }
        catch (Exception ex) when (Boundary.Tolerates(ex))
        {
        }

        // If the provider throws partway through, the options already gathered are still returned.
        return options;
    }
}
