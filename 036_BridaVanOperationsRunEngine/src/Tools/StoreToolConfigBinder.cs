using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Binds a tool's properties from their declarative configuration. Used by both the desktop app's
/// sidecar file (<see cref="ToolConfigStore{T}"/>) and the cloud's per‑tenant parameters, so
/// a property is bound and validated the same way in both.
/// </summary>
public static class StoreToolConfigBinder
{
    /// <summary>
    /// Builds the tool's config from <paramref name="config"/>: every settable property is looked up
    /// by its own name (in any case). Strings, booleans, integers (with the declared range enforced),
    /// DateTimes and enums are supported; anything else is a <see cref="NotSupportedException"/>.
    /// </summary>
    public static T Bind<T>(IReadOnlyDictionary<string, string> config) where T : new() {
        var config_ = new T();

        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties) {
            if (!property.CanWrite) {
                continue;
            }

            // Case-insensitive match against the property name, whatever the transport case.
            var match = config.FirstOrDefault(kv => string.Equals(kv.Key, property.Name, StringComparison.OrdinalIgnoreCase));
            // FirstOrDefault on a dictionary yields a default pair with a null Value when no key
            // matches, so a missing key falls into the skip below. If two keys differ only in
            // case, the first one enumerated wins.
            var value = match.Value;
            // Missing or empty values keep the default set by new T(). An empty string therefore
            // can never clear a property to empty.
            if (string.IsNullOrEmpty(value)) {
                continue;
            }
            // Type support is checked only here, so a property of an unsupported type throws only
            // once it is given a non-empty value.
            property.SetValue(config_, ConvertValue<T>(property, value));
        }
        return config_;
    }

    /// <summary>
    /// Converts the raw setting <paramref name="value"/> to the property's type: string with
    /// path validation, bool, integer (range enforced), enum or date/time.
    /// Throws <see cref="NotSupportedException"/> if the property's type is not one of those.
    /// </summary>
    private static object? ConvertValue<T>(PropertyInfo property, string value) {
        // Guards compare exact types, so a nullable property such as int? or bool? matches none of
        // them and reaches the default branch.
        switch (true) {
            case var _ when property.PropertyType == typeof(string):
                return BindString(property, value);
            case var _ when property.PropertyType == typeof(bool):
                // Only "true" in any case gives true. Anything else, including "1" or "yes",
                // silently becomes false instead of raising an error.
                return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            case var _ when property.PropertyType == typeof(int):
                return BindInt(property, value);
            case var _ when property.PropertyType.IsEnum:
                return BindEnum(property, value);
            case var _ when property.PropertyType == typeof(DateTime):
                return BindDateTime(property, value);
            case var _ when property.PropertyType == typeof(DateTimeOffset):
                return BindDateTimeOffset(property, value);
            default:
                throw new NotSupportedException($"Config property '{typeof(T).Name}.{property.Name}' has unsupported type {property.PropertyType.Name} — use string, bool, int, an enum or DateTime.");
        }
    }

    /// <summary>
    /// A string property: validates the value against the field's <see cref="StoreToolConfigFieldKind"/>
    /// (path existence, script phases), and returns the value unchanged if it is valid.
    /// </summary>
    private static string BindString(PropertyInfo property, string value) {
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        // A property without the attribute, or of Text or Secret kind, is not validated at all.
        var error = field?.Kind switch {
            StoreToolConfigFieldKind.Path => ToolPathValidation.Validate(field.Label, value, field.DevicePath),
            StoreToolConfigFieldKind.PathList => ToolPathValidation.ValidateList(field.Label, value, field.DevicePath),
            StoreToolConfigFieldKind.ScriptList => ShellScriptEntries.Validate(value),
            _ => null
        };
        if (error is not null) {
            throw new FormatException(error);
        }
        return value;
    }

    /// <summary>
    /// An int property: parses it and, when the field declares a range, enforces it. The range is
    /// worth enforcing because the engine inlines these values into Agent Script templates, where
    /// there is no variable substitution—so a value from a legacy row or an edited config file has
    /// to be erroring at bind time.
    /// </summary>
    private static int BindInt(PropertyInfo property, string value) {
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        var label = field?.Label ?? property.Name;
        // Values outside the int range, such as "3000000000", fail to parse and get the
        // whole-number message instead of a range message.
        if (!int.TryParse(value, out var number)) {
            throw new FormatException($"{label} must be a whole number, not '{value}'.");
        }
        if (field is not null && (number < field.Min || number > field.Max)) {
            throw new FormatException(RangeMessage(label, field.Min, field.Max, number));
        }
        return number;
    }

    /// <summary>An enum property: parsed case-insensitively, validated with <see cref="Enum.IsDefined"/>.</summary>
    private static object BindEnum(PropertyInfo property, string value) {
        // Enum.TryParse also accepts numeric text such as "99". IsDefined rejects values that name
        // no member.
        if (Enum.TryParse(property.PropertyType, value, ignoreCase: true, out var parsed) && Enum.IsDefined(property.PropertyType, parsed)) {
            return parsed;
        }
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        var label = field?.Label ?? property.Name;
        var choices = string.Join(", ", Enum.GetNames(property.PropertyType).Select(n => n.ToLowerInvariant()));
        throw new FormatException($"{label} must be one of: {choices} (was '{value}').");
    }

    /// <summary>
    /// A DateTime (ISO form) property; the declared Kind is preserved so a UTC wall clock stays UTC.
    /// </summary>
    private static DateTime BindDateTime(PropertyInfo property, string value) {
        // RoundtripKind gives Utc for a trailing Z and Unspecified when there is no zone.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)) {
            return date;
        }
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        throw new FormatException((field?.Label ?? property.Name) + $" must be a date/time (ISO format), not '{value}'.");
    }

    private static DateTimeOffset BindDateTimeOffset(PropertyInfo property, string value) {
        // A value without an offset takes this machine's local offset.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)) {
            return date;
        }
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        throw new FormatException((field?.Label ?? property.Name) + $" must be a date/time (ISO format), not '{value}'.");
    }

    /// <summary>
    /// The error text for a value outside its declared range: "between min and max" when both
    /// ends are declared, "at least"/"at most" when only one is.
    /// </summary>
    public static string RangeMessage(string label, int min, int max, int actual) {
        // int.MinValue and int.MaxValue mean "not declared", so Min = 1 with no Max reads "at
        // least 1".
        if (min != int.MinValue && max != int.MaxValue) {
            return $"{label} must be between {min} and {max} (was {actual}).";
        }
        return min != int.MinValue
            ? $"{label} must be at least {min} (was {actual})."
            : max != int.MaxValue ? $"{label} must be at most {max} (was {actual})." : $"{label} is out of range (was {actual}).";
    }
}
