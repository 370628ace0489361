using BridaVan.Configuration;
using BridaVan.Operations.Run.Engine.Configuration;
using BridaVan.Operations.Run.Engine.Tools;
using BridaVan.Shared.Secrets;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>
/// How a catalog tool's <see cref="StoreToolConfigFieldKind.Secret" /> settings are kept apart from its other settings.
/// Run configurations are plain text — committed to a project, shared, on every run log — so a Secret can mean no more than "this
/// is going to be sensitive", and a secret that lands there is a credential in the open. Whether one is actually set is decided by
/// the value in the file: a plain value or a `{{BridaVan:Env:…}}` placeholder is an ordinary setting, and a managed secret is written
/// down as <c>bridavan:os:&lt;name&gt;</c> so the engine reaches it through the host secret store (BridaVan.Shared.Secrets). The store
/// entry is named by tool id and setting so two tools can't collide on a generic key.
/// </summary>
public static class ToolSecretBinding
{
    public static string SecretNameFor(string toolId, string fieldKey)
    {
        // Fields "key" of tool "a" and "b" give "tools.a.key" and "tools.b.key", so tools sharing
        // a field key never collide.
        return $"tools.{toolId}.{fieldKey}";
    }

    public static string RefFor(string toolId, string fieldKey)
    {
        return SecretRef.ToOsKeychainRef(SecretNameFor(toolId, fieldKey));
    }

    /// <summary>
    /// The Secret settings whose stored value is a managed secret, blanked in <paramref name="values" /> because Blazor sees
    /// what the input shows rather than what's behind it — a password input's value is still a `@bind` target, and the chip is
    /// a span with nothing to read. The returned set remembers which ones were set, so saving can put the reference back rather
    /// than mistake the blank for a cleared field.
    /// </summary>
    public static HashSet<string> ExtractStored(ToolCatalogEntry entry, IDictionary<string, string> values)
    {
        HashSet<string> stored = new(StringComparer.Ordinal);

        foreach (var key in entry.ConfigFields.Where(f => f.Kind == StoreToolConfigFieldKind.Secret).Select(f => f.Key))
        {
            // Only the exact reference this tool and field would produce counts as stored; a
            // placeholder or a different reference is left visible.
            if (values.TryGetValue(key, out var value) && value == RefFor(entry.Id, key))
            {
                // Blanked so the password input doesn't show the reference text as if it were the
                // credential.
                values[key] = "";
                stored.Add(key);
            }
        }

        return stored;
    }

    /// <summary>
    /// Writes what the user typed into the store, so what's saved is a reference rather than the credential
    /// itself. A placeholder or an existing reference is left as it is, as is everything when the store isn't available. A Secret
    /// setting that was stored and is left blank gets its reference back; one that wasn't stored and has nothing in it stays blank.
    /// </summary>
    public static async Task ProtectAsync(ISecretStore store, ToolCatalogEntry entry, IDictionary<string, string> values,
                                           IReadOnlySet<string> hadStored)
    {
        foreach (var field in entry.ConfigFields.Where(f => f.Kind == StoreToolConfigFieldKind.Secret))
        {
            var entered = values.TryGetValue(field.Key, out var raw) ? raw : "";

            // A blank field that was never stored stays blank, so clearing it keeps no reference.
            if (entered.Length == 0)
            {
                if (hadStored.Contains(field.Key))
                {
                    // Restores the reference the form blanked in ExtractStored; otherwise saving
                    // would drop the stored secret.
                    values[field.Key] = RefFor(entry.Id, field.Key);
                }
            }
            else if (!EnvVarSubstitution.UsesPlaceholder(entered) && !SecretRef.IsRef(entered) && store.IsAvailable)
            {
                // The trailing false and the description are passed through as the store takes
                // them; the entry is written under the same name RefFor points at, so the
                // reference resolves.
                await store.SetAsync(SecretNameFor(entry.Id, field.Key), entered, $"{field.Label} for {entry.Name} (stored from the tool configuration)", false);
                // Replaced only after SetAsync finishes, so a throwing store leaves the typed
                // value in place and writes no dangling reference.
                values[field.Key] = RefFor(entry.Id, field.Key);
            }
        }
    }

    /// <summary>What the form should ask the host to test: a stored secret stands in for the blank field.</summary>
    public static Dictionary<string, string> EffectiveValues(ToolCatalogEntry entry, IReadOnlyDictionary<string, string> values, IReadOnlySet<string> hadStored)
    {
        // Works on a copy, so the form's own values stay blank for stored secrets.
        Dictionary<string, string> effective = new(values);

        foreach (var key in hadStored)
        {
            // A value the user typed over a stored secret wins over the reference, so a test uses
            // the new credential.
            if ((effective.TryGetValue(key, out var value) ? value : "").Length == 0)
            {
                effective[key] = RefFor(entry.Id, key);
            }
        }

        return effective;
    }
}
