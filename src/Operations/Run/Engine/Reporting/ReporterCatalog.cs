using System.Reflection;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// One discovered reporter.
public sealed record ReporterEntry(
    string Id,
    ReporterKind Kind,
    string Name,
    string Blurb,
    Type Type)
{
    /// A fresh instance of the reporter for one walk.
    public IRunReporter Create() => (IRunReporter)Activator.CreateInstance(Type)!;
}

/// Discovers all `[Reporter]` types in this assembly and offers them to
/// the engine (`EnabledFor`) and the desktop UI (`All`). Scanning is lazy and cached; the
/// assembly type set is fixed at runtime so scanning happens exactly once.
public static class ReporterCatalog
{
    /// <summary>
    /// Lazy runs Scan once with thread-safe publication, so concurrent first callers share one
    /// list.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ReporterEntry>> Scanned = new(Scan);

    /// Every reporter the runtime knows about, sorted by id for a stable UI list.
    public static IReadOnlyList<ReporterEntry> All => Scanned.Value;

    /// Looks up a single reporter by stable id; returns `null` when unknown.
    public static ReporterEntry? Find(string id) => All.FirstOrDefault(entry => string.Equals(entry.Id, id, StringComparison.Ordinal));

    /// The reporters a given run spec enables, each paired with a fresh instance.
    public static IReadOnlyList<(ReporterEntry Entry, IRunReporter Reporter)> EnabledFor(ReportSpec spec) =>
        [..All.Where(entry => spec.IsEnabled(entry.Id)).Select(entry => (entry, entry.Create()))];

    private static IReadOnlyList<ReporterEntry> Scan()
    {
        // Only attributes placed directly on a type count, since the attribute is not inherited;
        // ordinal ordering by id keeps the list identical across cultures.
        IReadOnlyList<ReporterEntry> entries = [..typeof(ReporterCatalog).Assembly.GetTypes()
            .Select(type => (type, attribute: type.GetCustomAttribute<ReporterAttribute>()))
            .Where(discovered => discovered.attribute is not null)
            .Select(discovered => new ReporterEntry(discovered.attribute!.Id, discovered.attribute.Kind, discovered.attribute.Name, discovered.attribute.Blurb, discovered.type))
            .OrderBy(entry => entry.Id, StringComparer.Ordinal)];

        return entries;
    }
}
