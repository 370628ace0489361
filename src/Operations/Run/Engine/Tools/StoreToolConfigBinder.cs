using System.Globalization;
using System.Reflection;

namespace BridaVan.Operations.Run.Engine.Tools;

/// <summary>
/// Builds a store tool's typed config from the raw <c>utils/tools.json</c>
/// string map. Every public writable property is populated from the entry with
/// the same name, ignoring case (string, bool, int, enum, DateTime or DateTimeOffset);
/// a <see cref="StoreToolConfigFieldAttribute"/> on the property adds its label and
/// validation rules.
/// </summary>
public static class StoreToolConfigBinder
{
    /// <summary>
    /// Returns a <typeparamref name="T"/> instance whose properties carry
    /// values from <paramref name="config"/>. Properties without a stored value keep the
    /// default chosen in the config class. Path, script and number fields are checked against
    /// their <see cref="StoreToolConfigFieldAttribute"/> rules and throw
    /// <see cref="FormatException"/> — with a message naming the field — when the stored
    /// value is invalid.
    /// </summary>
    public static T Bind<T>(IReadOnlyDictionary<string, string> config) where T : new()
    {
        // Created before any entry is read, so a property without a usable value keeps the default
        // its class assigns.
        var instance = new T();
        foreach (var property in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanWrite)
                continue;
            // With no match this is the default pair, whose Value is null. If keys differ only in
            // case, the first one enumerated wins.
            var key = config.FirstOrDefault(kv => string.Equals(kv.Key, property.Name, StringComparison.OrdinalIgnoreCase)).Value;
            // An empty string counts as absent, so it cannot clear a non-empty default.
            if (string.IsNullOrEmpty(key))
                continue;
            property.SetValue(instance, ConvertValue<T>(property, key));
        }
        return instance;
    }

    private static object ConvertValue<T>(PropertyInfo property, string value)
    {
        if (property.PropertyType == typeof(string))
            return BindString(property, value);
        // Only "true" in any case gives true; "1", "yes" or any other text gives false, never an
        // error.
        if (property.PropertyType == typeof(bool))
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        if (property.PropertyType == typeof(int))
            return BindInt(property, value);
        if (property.PropertyType.IsEnum)
            return BindEnum(property, value);
        if (property.PropertyType == typeof(DateTime))
            return BindDateTime(property, value);
        if (property.PropertyType == typeof(DateTimeOffset))
            return BindDateTimeOffset(property, value);
        // Reached only when a value is stored, so a property of another type, such as int?, is
        // left alone while its entry is empty.
        throw new NotSupportedException(
            $"Config property '{typeof(T).Name}.{property.Name}' has unsupported type {property.PropertyType.Name} — use string, bool, int, an enum or DateTime.");
    }

    private static string BindString(PropertyInfo property, string value)
    {
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        // Without the attribute Kind is null and nothing is checked. A null error means the value
        // is kept as is.
        var error = field?.Kind switch
        {
            StoreToolConfigFieldKind.Path => ToolPathValidation.Validate(field.Label, value, field.DevicePath, field.ProjectRelative),
            StoreToolConfigFieldKind.PathList => ToolPathValidation.ValidateList(field.Label, value, field.DevicePath, field.ProjectRelative),
            StoreToolConfigFieldKind.ScriptList => ShellScriptEntries.Validate(value),
            _ => null,
        };
        if (error != null)
            throw new FormatException(error);
        return value;
    }

    private static int BindInt(PropertyInfo property, string value)
    {
        var field = property.GetCustomAttribute<StoreToolConfigFieldAttribute>();
        var label = field?.Label ?? property.Name;
        // Text too large for int also fails here, so it gets the whole-number message rather than
        // the range one.
        if (!int.TryParse(value, out var number))
            throw new FormatException($"{label} must be a whole number, not '{value}'.");
        // Properties without the attribute have no range, and leaving Min and Max at their
        // defaults accepts every int.
        if (field != null && (number < field.Min || number > field.Max))
            throw new FormatException(RangeMessage(label, field.Min, field.Max, number));
        return number;
    }

    private static object BindEnum(PropertyInfo property, string value)
    {
        // TryParse also accepts numeric text such as "7"; IsDefined rejects any result that
        // matches no declared member.
        if (Enum.TryParse(property.PropertyType, value, ignoreCase: true, out var parsed) && Enum.IsDefined(property.PropertyType, parsed))
            return parsed;
        var label = property.GetCustomAttribute<StoreToolConfigFieldAttribute>()?.Label ?? property.Name;
        throw new FormatException($"{label} must be one of: {string.Join(", ", Enum.GetNames(property.PropertyType).Select(n => n.ToLowerInvariant()))} (was '{value}').");
    }

    private static DateTime BindDateTime(PropertyInfo property, string value)
    {
        // RoundtripKind keeps a trailing Z as Utc and leaves text without an offset as
        // Unspecified.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
            return parsed;
        var label = property.GetCustomAttribute<StoreToolConfigFieldAttribute>()?.Label ?? property.Name;
        throw new FormatException($"{label} must be a date/time (ISO format), not '{value}'.");
    }

    private static DateTimeOffset BindDateTimeOffset(PropertyInfo property, string value)
    {
        // Text without an offset takes the machine's local offset.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsed))
            return parsed;
        var label = property.GetCustomAttribute<StoreToolConfigFieldAttribute>()?.Label ?? property.Name;
        throw new FormatException($"{label} must be a date/time (ISO format), not '{value}'.");
    }

    /// <summary>Message for an integer outside its allowed range.</summary>
    public static string RangeMessage(string label, int min, int max, int actual) =>
        min != int.MinValue && max != int.MaxValue ? $"{label} must be between {min} and {max} (was {actual})."
        : min != int.MinValue ? $"{label} must be at least {min} (was {actual})."
        : max != int.MaxValue ? $"{label} must be at most {max} (was {actual})."
        : $"{label} is out of range (was {actual}).";
}
