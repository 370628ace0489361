using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Nodes;

namespace BridaVan.Configuration;

/// <summary>
/// Checks a configuration against its constraints and collects every
/// problem instead of stopping at the first one.
/// </summary>
public static class ConfigValidator
{
    /// <summary>
    /// Checks every section of the configuration and returns all problems found, in section order;
    /// an empty list means the configuration is sound.
    /// </summary>
    public static IReadOnlyList<ConfigError> Check(Config config) { return Check(config.Sections); }

    public static IReadOnlyList<ConfigError> Check(IEnumerable<KeyValuePair<string, IBridaVanConfig>> sections)
    {
        var errors = new List<ConfigError>();
        foreach (var (key, section) in sections)
        {
            // A section key is dotted, so its segments become the prefix every error path under it
            // starts with.
            CheckRecord(section, key.Split('.'), errors);
        }
        return errors;
    }

    /// <summary>Checks and throws when anything is wrong.</summary>
    public static void Validate(Config config) { Validate(config.Sections); }

    public static void Validate(IEnumerable<KeyValuePair<string, IBridaVanConfig>> sections)
    {
        var errors = Check(sections);
        if (errors.Count > 0)
        {
            throw new ConfigInvalidException(errors);
        }
    }

    /// <summary>Replaces every invalid entry by its default, discarding the value.</summary>
    public static (Config Config, IReadOnlyList<ConfigError> Reset) ResetInvalid(Config config)
    {
        var errors = Check(config);
        if (errors.Count == 0)
        {
            return (config, errors);
        }
        var raw = config.ToRaw();
        foreach (var error in errors)
        {
            if (config.Catalog.Find(error.Path) is {} field)
            {
                // Removing the value rather than rewriting it lets the section's default take its
                // place when the raw document is read back.
                JsonPath.Remove(raw, field.Segments);
            }
        }
        var repaired = Config.FromRaw(config.Catalog, raw, config.Variables, "the configuration being repaired");
        // The repaired configuration is checked again, so a default that itself breaks a
        // constraint throws instead of being returned.
        Validate(repaired);
        return (repaired, errors);
    }

    private static void CheckRecord(object? record, string[] prefix, List<ConfigError> errors)
    {
        var results = new List<ValidationResult>();
        // The null-forgiving operator assumes a section or child is never null here; children and
        // map values are only passed when non-null.
        Validator.TryValidateObject(record!, new ValidationContext(record!), results, validateAllProperties: true);
        foreach (var result in results)
        {
            // A result naming no member still yields one error, at the record's own path, because
            // DefaultIfEmpty supplies a single null.
            foreach (string? member in result.MemberNames.DefaultIfEmpty())
            {
                // An inline member stands for the record itself, so its error is reported at the
                // record's path without an extra segment.
                string[] path = member is not null && !IsInline(record!, member)
                    ? [.. prefix, SchemaScan.SegmentOf(member)]
                    : prefix;
                errors.Add(new ConfigError(string.Join('.', path), Reword(result.ErrorMessage, member)));
            }
        }
        CheckChildren(record!, prefix, errors);
    }

    /// <summary>
    /// Descends into nested records and named maps, so a constraint
    /// anywhere in the tree is checked.
    /// </summary>
    private static void CheckChildren(object record, string[] prefix, List<ConfigError> errors)
    {
        foreach (var property in SchemaScan.Settable(record.GetType()))
        {
            // An inline property adds no segment, matching how the document stores it, so child
            // paths agree with the written document.
            string[] path = property.IsDefined(typeof(InlineAttribute)) ? prefix : [.. prefix, SchemaScan.SegmentOf(property.Name)];
            if (SchemaScan.IsRecord(property.PropertyType) && property.GetValue(record) is {} child)
            {
                CheckRecord(child, path, errors);
            }
            else if (SchemaScan.MapValueOf(property.PropertyType) is not null && property.GetValue(record) is System.Collections.IDictionary map)
            {
                CheckNamed(map, path, errors);
            }
        }
    }

    private static void CheckNamed(System.Collections.IDictionary map, string[] prefix, List<ConfigError> errors)
    {
        foreach (System.Collections.DictionaryEntry pair in map)
        {
            string key = (string)pair.Key;
            if (!SchemaScan.IsName(key))
            {
                errors.Add(new ConfigError(string.Join('.', [.. prefix, key]), "is no name: use lowercase letters, digits and '-', starting with a letter"));
                // A key that is no name is reported once and its value is not descended into, so
                // it yields no further errors.
                continue;
            }
            if (pair.Value is {} item)
            {
                CheckRecord(item, [.. prefix, key], errors);
            }
        }
    }

    private static bool IsInline(object record, string member)
    {
        return record.GetType().GetProperty(member) is {} property && property.IsDefined(typeof(InlineAttribute));
    }

    /// <summary>
    /// Strips the leading "The field name " the data annotations wrap
    /// their messages in, so a message reads as part of the whole
    /// document rather than as a statement about one member.
    /// </summary>
    internal static string Reword(string? message, string? member)
    {
        // A missing message becomes "is not valid", and a trailing period is dropped so the
        // message can follow a path.
        string text = (message ?? "is not valid").Trim().TrimEnd('.');
        if (member is null)
        {
            return text;
        }
        string field = $"The field {member} ";
        string property = $"The {member} field ";
        if (text.StartsWith(field, StringComparison.Ordinal))
        {
            return text[field.Length..];
        }
        if (text.StartsWith(property, StringComparison.Ordinal))
        {
            return text[property.Length..];
        }
        return text;
    }
}
