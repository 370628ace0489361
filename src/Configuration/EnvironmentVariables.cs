using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace BridaVan.Configuration;

public static class EnvironmentVariables
{
    /// <summary>
    /// An assembly given twice is read once; attributes without help stay undocumented, and for a
    /// repeated name only the first entry is kept.
    /// </summary>
    public static IReadOnlyList<DeclaredVariable> In(IEnumerable<Assembly> assemblies) =>
        [.. assemblies.Distinct()
            .SelectMany(a => a.GetCustomAttributes<EnvAttribute>())
            .Where(v => v.Help is not null)
            .Select(v => new DeclaredVariable(v.Name, v.Help!))
            .DistinctBy(v => v.Name, StringComparer.Ordinal)];
}
