using System.Text.Json.Nodes;
using BridaVan.Operations.Run.Engine;

namespace BridaVan.Run.Headless;

/// <summary>A setting after source resolution, as `bridavan-cli config` shows it.</summary>
internal sealed record ResolvedSetting(
        string Key,
        string Description,
        string? Value,
        SettingSource Source,
        bool Secret,
        bool Used = true,
        string? Note = null)
{
    /// <summary>The value as displayed — masked when it is a credential.</summary>
    public string? Shown => Value is null
            ? null
            : Secret ? CliMask.Of(Value) : Value;

    /// <summary>
    /// Source location and note are added only when present, so absent keys mean unset rather than
    /// null.
    /// </summary>
    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
                ["key"] = Key,
                ["value"] = Shown,
                ["source"] = Source.Name,
                ["secret"] = Secret,
                ["used"] = Used,
        };
        if (Source.Location is not null)
            json["sourceLocation"] = Source.Location;
        if (Note is not null)
            json["note"] = Note;
        return json;
    }
}

/// <summary>Masking of credentials for display.</summary>
internal static class CliMask
{
    private const string Mask = "****";
    private const int ShownCharacters = 4;

    // Anything shorter than these cannot keep its end visible without everything.
    private const int MinMaskedLength = ShownCharacters + 5;

    /// <summary>
    /// A service account key shows its e-mail instead of a mask; anything else shows only its last
    /// four characters, so a 12-character value becomes "****" plus its final 4.
    /// </summary>
    public static string Of(string value)
    {
        if (FromServiceAccount(value) is { } email)
            return email;

        // Values under 9 characters become the bare mask, since showing 4 of them would reveal too
        // large a share.
        return value.Length < MinMaskedLength
                ? Mask
                : Mask + value[^ShownCharacters..];
    }

    /// <summary>The <c>client_email</c> of a service account key, which is identifying but not secret.</summary>
    private static string? FromServiceAccount(string json)
    {
        // Only text starting with '{' after leading whitespace is parsed, so ordinary secrets skip
        // JSON parsing.
        if (!json.TrimStart().StartsWith('{'))
            return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            // A non-object root, a missing client_email or a non-string client_email all fall back
            // to normal masking.
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                    && document.RootElement.TryGetProperty("client_email", out var email)
                    && email.ValueKind == System.Text.Json.JsonValueKind.String
                        ? email.GetString()
                        : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed JSON is treated as an ordinary secret rather than failing the display.
            return null;
        }
    }
}

/// <summary>One model provider validation, by the section that selected the model.</summary>
internal sealed record ModelCheckResult(
        string Section,
        ModelProviderValidation Result);

/// <summary>What <c>config set</c>, <c>config unset</c> and <c>config login</c> did.</summary>
internal sealed record CliConfigChange(
        IReadOnlyList<ModelCheckResult> Checks,
        IReadOnlyList<string> CredentialsDropped)
{
    /// <summary>The scope each key or section landed in.</summary>
    public IReadOnlyDictionary<string, BridaVan.Persistence.PersistenceScope> Scopes { get; init; }
            = new Dictionary<string, BridaVan.Persistence.PersistenceScope>();

    public IReadOnlyList<string> Shadowed { get; init; } = Array.Empty<string>();

    /// <summary>The scope a key landed in, else that of its section, else the user scope.</summary>
    public BridaVan.Persistence.PersistenceScope ScopeOf(string key) =>
            Scopes.TryGetValue(key, out var scope)
                ? scope
                : CliConfig.Catalog.Find(key)?.Section is { } section
                        && Scopes.TryGetValue(section, out var sectionScope)
                            ? sectionScope
                            : BridaVan.Persistence.PersistenceScope.User;
}
