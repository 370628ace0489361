using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// What one plane declared and another confirmed — the difference between two specs of one family.
///
/// A confirmation is not blind trust. When the host launches an agent and the agent answers with what it
/// actually started, the host compares the two here before it shows the device: an answer that does not
/// match the declaration is a disagreement the user is shown, not a convenience to paper over. Members
/// marked <see cref="SpecDiffIgnoreAttribute"/> are what this comparison skips.
/// </summary>
public sealed record SpecDiff(IReadOnlyList<SpecChange> Changes, bool DifferentType)
{
    /// <summary>
    /// The compiler-generated protected property every record has; it is skipped in case reflection
    /// surfaces it, since it is not declared data.
    /// </summary>
    private const string EqualityContractProperty = "EqualityContract";

    /// <summary>The specs agree — the same type, and the declared one and the launched one property for property.</summary>
    public bool Matches => !DifferentType && Changes.Count == 0;

    /// <param name="declared">What the user wrote.</param>
    /// <param name="launched">What the plane that serves it confirmed it actually considered.</param>
    public static SpecDiff Between(Spec declared, Spec launched)
    {
        // Differing runtime types are reported alone, with no property list, since their
        // properties are not comparable.
        if (declared.GetType() != launched.GetType())
        {
            return new SpecDiff(Array.Empty<SpecChange>(), DifferentType: true);
        }

        var changes = new List<SpecChange>();
        foreach (var property in declared.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length != 0
                || property.Name == EqualityContractProperty
                || property.GetCustomAttribute<SpecDiffIgnoreAttribute>() is not null)
            {
                continue;
            }

            var launchedValue = property.GetValue(launched);
            var declaredValue = property.GetValue(declared);
            // object.Equals compares by the values' own equality; collection-typed members compare
            // by reference unless their type overrides Equals.
            if (!Equals(launchedValue, declaredValue))
            {
                // Each change keeps both values, declared first, so the user is shown what was
                // written and what the plane started.
                changes.Add(new SpecChange(property.Name, declaredValue, launchedValue));
            }
        }

        return new SpecDiff(changes, DifferentType: false);
    }
}

/// <summary>One member the two specs disagree on, as each plane wrote it.</summary>
public sealed record SpecChange(string Property, object? Declared, object? Launched);
