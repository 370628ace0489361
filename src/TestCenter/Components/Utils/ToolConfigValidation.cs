using BridaVan.Operations.Run.Engine.Tools;

namespace BridaVan.TestCenter.Components.Utils;

/// <summary>Pure policy behind the tool-config dialog. The component renders from this; no picker references.</summary>
public static class ToolConfigValidation
{
    /// <summary>
    /// The first validation error in <paramref name="fields"/> order, or null when the
    /// values are savable.
    /// </summary>
    public static string? FirstError(IReadOnlyList<ToolConfigField> fields, IReadOnlyDictionary<string, string> values)
    {
        // Fields are checked in order and only the first error is reported, so the dialog shows
        // one message at a time.
        foreach (var field in fields)
        {
            var failure = FieldError(field, values);
            if (failure != null) return failure;
        }
        return null;
    }

    /// <summary>True when the shell-scripts field (if any) is required and holds no complete script.</summary>
    public static bool HasNoScripts(IReadOnlyList<ToolConfigField> fields, IReadOnlyDictionary<string, string> values)
        => fields.Any(field => field is { Kind: StoreToolConfigFieldKind.ScriptList, Required: true }
                               && ShellScriptEntries.Parse(values.GetValueOrDefault(field.Key)).Count == 0);

    private static string? FieldError(ToolConfigField field, IReadOnlyDictionary<string, string> values)
    {
        var value = values.GetValueOrDefault(field.Key) ?? "";

        // A missing required value short-circuits the numeric, path and script checks.
        if (IsMissingRequired(field, value, values)) return $"{field.Label} is required.";

        // Checks chain by null: the first non-null message among numeric, path and script errors
        // wins.
        return NumericError(field, value) ?? PathError(field, value) ?? ScriptListError(field, value);
    }

    private static bool IsMissingRequired(
        ToolConfigField field,
        string value,
        IReadOnlyDictionary<string, string> values)
        => field.Required
           && string.IsNullOrWhiteSpace(value)
           && (field.RequiredUnless.Length == 0 || string.IsNullOrWhiteSpace(values.GetValueOrDefault(field.RequiredUnless)));

    private static string? NumericError(ToolConfigField field, string value)
    {
        // Empty numeric values pass here; whether they are allowed is left to the required check.
        if (!field.Numeric || value.Length == 0) return null;
        if (!int.TryParse(value, out var number)) return $"{field.Label} must be a whole number.";
        // Min and Max are inclusive; with Min 1 and Max 10, 0 and 11 fail but 1 and 10 pass.
        return number < field.Min || number > field.Max
            ? StoreToolConfigBinder.RangeMessage(field.Label, field.Min, field.Max, number)
            : null;
    }

    private static string? PathError(ToolConfigField field, string value) => field.Kind switch
    {
        StoreToolConfigFieldKind.Path => ToolPathValidation.Validate(field.Label, value, field.DevicePath, false),
        StoreToolConfigFieldKind.PathList => ToolPathValidation.ValidateList(field.Label, value, field.DevicePath, false),
        _ => null,
    };

    private static string? ScriptListError(ToolConfigField field, string value)
    {
        if (field.Kind != StoreToolConfigFieldKind.ScriptList) return null;
        if (ShellScriptEntries.Validate(value) is { } bad) return bad;
        // Malformed scripts are reported before the empty-list check, so a required field with
        // only invalid entries gets the validation message.
        return field.Required && ShellScriptEntries.Parse(value).Count == 0 ? "Add at least one script." : null;
    }
}
