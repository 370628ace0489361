using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BridaVan.Devices.Declarations.Run;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The facts a run knows that a test file cannot: <c>${run.…}</c> in any string property of a spec
/// means the place where that run keeps its own files and the id it was given.
///
/// The host answers them before the spec travels, and a placeholder this build does not know is
/// refused rather than forwarded, where no answer for it will exist. A property is replaced only when
/// what it names is there to replace, so a value that says nothing about a run travels exactly as it
/// was written.
/// </summary>
public static class RunPlaceholders
{
    public const string AgentWorkspace = "${run.agent-workspace}";
    public const string RunId = "${run.id}";

    /// <summary>
    /// The test that marks a spec as naming a run at all; matching on the prefix alone means a
    /// misspelled or unterminated placeholder still counts and reaches the refusal.
    /// </summary>
    public const string Prefix = "${run.";
    private const string Suffix = "}";

    /// <summary>The clone <c>with</c> generates.</summary>
    private const string RecordCloneMethod = "<Clone>$";

    /// <summary>Whether anything in this spec names a run fact at all.</summary>
    public static bool IsRunScoped(Spec spec) =>
        StringProperties(spec).Any(p => p.Value.Contains(RunPlaceholders.Prefix, System.StringComparison.Ordinal));

    /// <summary>The placeholders in this spec's properties that no run fact can answer to.</summary>
    public static IReadOnlyList<string> Unknown(Spec spec) =>
        StringProperties(spec)
            .SelectMany(p => PlaceholdersIn(p.Value))
            .Where(placeholder => !RunPlaceholders.Known.Contains(placeholder))
            .Distinct(System.StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// This spec as the host means it: a clone whose run placeholders name what is true of one run.
    /// </summary>
    public static TSpec Resolve<TSpec>(TSpec spec, RunSurfaceContext context)
        where TSpec : ClientSpec
    {
        // Unknown placeholders are refused before any cloning, so a spec never leaves half
        // resolved.
        var unknown = RunPlaceholders.Unknown(spec);
        if (unknown.Count > 0)
        {
            throw new System.InvalidOperationException(
                string.Join(", ", unknown) +
                " names no run fact this build knows. The known ones are " +
                string.Join(" and ", RunPlaceholders.Known) + ".");
        }

        // The clone keeps the dynamic type's every property; the original spec is never written
        // to.
        var clone = (TSpec)RunPlaceholders.Clone(spec);
        foreach (var property in RunPlaceholders.StringProperties(spec))
        {
            // Only values that name a run fact are replaced; every other string keeps the value
            // the clone copied.
            if (property.Value.Contains(Prefix, System.StringComparison.Ordinal))
            {
                // With no context, a placeholder-bearing property is cleared to null rather than
                // left naming a run.
                property.Target.SetValue(clone, context is null ? null : RunPlaceholders.Substitute(property.Target.Name, property.Value, context));
            }
        }

        return clone;
    }

    /// <summary>The placeholders this build names — the ones a test file may write.</summary>
    public static IReadOnlyList<string> Known { get; } = [AgentWorkspace, RunId];

    private static string Substitute(string propertyName, string value, RunSurfaceContext context)
    {
        // The workspace is substituted first and unconditionally; a run id is required only where
        // the value actually names one.
        var resolved = value.Replace(RunPlaceholders.AgentWorkspace, context.RunWorkspace, System.StringComparison.Ordinal);
        if (resolved.Contains(RunPlaceholders.RunId, System.StringComparison.Ordinal))
        {
            // Only a run that was given an id can answer for ${run.id}.
            resolved = resolved.Replace(
                RunPlaceholders.RunId,
                context.RunId ?? throw new System.InvalidOperationException(
                    $"{propertyName} names ${{run.id}}, and this run has no id."),
                System.StringComparison.Ordinal);
        }

        return resolved;
    }

    /// <summary>Every string-valued property of the spec, where a run fact could be written.</summary>
    private static IEnumerable<(PropertyInfo Target, string Value)> StringProperties(Spec spec) =>
        from property in spec.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
        where property.PropertyType == typeof(string) && property.CanWrite && property.GetIndexParameters().Length == 0
        select (property, value: property.GetValue(spec) as string) into read
        where read.value is not null
        select (read.property, read.value);

    /// <summary>Each <c>${run.…}</c> the value names, spelled out whole, whether or not this build knows it.</summary>
    private static IEnumerable<string> PlaceholdersIn(string value)
    {
        var start = 0;
        while (true)
        {
            // Ordinal search from the end of the last match, so "${run.id}/${run.id}" yields the
            // placeholder twice; Unknown removes the duplicates.
            var at = value.IndexOf(Prefix, start, System.StringComparison.Ordinal);
            if (at < 0)
            {
                yield break;
            }

            // The first "}" after the prefix closes it, so "${run.a}b}" yields "${run.a}".
            var end = value.IndexOf(Suffix, at, System.StringComparison.Ordinal);
            if (end < 0)
            {
                // An unterminated placeholder: name what is there, so the refusal can point at it.
                yield return value[at..];
                yield break;
            }

            yield return value[at..(end + 1)];
            // Resume past the closing brace; each iteration moves forward, so the loop always
            // ends.
            start = end + 1;
        }
    }

    /// <summary>The copy a record's <c>with</c> makes — every property of the dynamic type, not the declared one.</summary>
    private static Spec Clone(Spec spec) =>
        (Spec)spec.GetType()
            .GetMethod(RecordCloneMethod, BindingFlags.Public | BindingFlags.Instance)!
            .Invoke(spec, null)!;
}
