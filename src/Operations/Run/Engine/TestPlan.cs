using BridaVan.Operations.Run.Engine.Configuration;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace BridaVan.Operations.Run.Engine;

/// <summary>
/// A named, user-authored selection of tests and devices to run — the desktop equivalent of
/// the CLI's <c>--tests</c>/<c>--json-files</c> flags. Persisted as one YAML file per plan under the
/// plans directory (Desktop-owned).
/// </summary>
public sealed class TestPlan
{
    private const string CurrentDirectoryPrefix = "./";

    public TestPlan()
    {
    }

    public int Version { get; init; } = CurrentVersion;

    public IReadOnlyList<string> Tests { get; init; } = [];

    /// <summary>
    /// Authored target device ids the plan expects beyond the default device. Tests routed to one of these
    /// devices can run now, but the application commits only the default device until every listed target is
    /// known and configured. Targets are authored as test-directory settings and resolved independently of the
    /// currently enabled plan.
    /// </summary>
    public IReadOnlyList<string> Devices { get; init; } = [];

    /// <summary>
    /// The plan's report policy override, or <c>null</c> when the plan has none (it then follows the
    /// repository policy). Parsed and validated by <see cref="ReportPolicies.Parse" /> on load.
    /// </summary>
    public ReportPolicy? CreateReport { get; init; }

    private static readonly IDeserializer Deserializer = new DeserializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();

    private static readonly ISerializer Serializer = new SerializerBuilder()
        .WithNamingConvention(CamelCaseNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(YamlDotNet.Serialization.DefaultValuesHandling.OmitNull)
        .Build();

    public const int CurrentVersion = 1;
    public const string Extension = ".yaml";

    /// <summary>
    /// The file that stores the named plan in the plans directory. <paramref name="stem" /> is the plan's
    /// name (no extension).
    /// </summary>
    public static string PathFor(string plansDir, string stem) => Path.Combine(plansDir, stem + Extension);

    /// <summary>Whether a plan with this name exists in the plans directory.</summary>
    public static bool Exists(string plansDir, string stem) => File.Exists(PathFor(plansDir, stem));

    /// <summary>The names of all plans in the plans directory (sorted; empty when none exist).</summary>
    public static List<string> AvailableStems(string plansDir)
    {
        if (!Directory.Exists(plansDir))
        {
            return [];
        }

        // Stems are returned without the extension, ready to pass back to PathFor or LoadByStem.
        List<string> stems = Directory.GetFiles(plansDir, $"*{Extension}")
            .Select(Path.GetFileNameWithoutExtension)
            .Where(s => !string.IsNullOrEmpty(s))
            .Select(s => s!)
            .ToList();
        // Ordinal sort keeps the listing order independent of the current culture.
        stems.Sort(StringComparer.Ordinal);
        return stems;
    }

    /// <summary>Loads the named plan from the plans directory.</summary>
    /// <exception cref="FileNotFoundException"> If no plan with this name exists. </exception>
    public static TestPlan LoadByStem(string plansDir, string stem)
    {
        string path = PathFor(plansDir, stem);
        if (!File.Exists(path))
        {
            // The lookup is repeated only to name the available plans in the error message.
            List<string> available = AvailableStems(plansDir);
            throw new FileNotFoundException(
                $"Test plan '{stem}' not found in {plansDir}. " +
                $"Available: {(available.Count > 0 ? string.Join(", ", available) : "none")}");
        }
        return Load(path);
    }

    /// <summary>
    /// Loads a test plan from YAML. All whitespace-only entries are dropped, and <see cref="PlanDto.Version" />
    /// is forward-checked against <see cref="CurrentVersion" />.
    /// </summary>
    /// <exception cref="TestPlanException"> If the plan is not valid YAML for this schema or was written by a later version. </exception>
    public static TestPlan Load(string filePath)
    {
        PlanDto? dto;
        try
        {
            dto = Deserializer.Deserialize<PlanDto>(File.ReadAllText(filePath));
        }
        catch (YamlDotNet.Core.YamlException e)
        {
            throw new TestPlanException($"Test plan '{Path.GetFileName(filePath)}' is not valid YAML: {e.Message}", e);
        }

        // An empty YAML document deserializes to null and is treated as a default plan with no
        // tests or devices.
        if (dto is null)
        {
            return new TestPlan();
        }

        // Only newer versions are rejected; older or equal versions load as-is. A file with no
        // version key gets CurrentVersion from the PlanDto default.
        if (dto.Version > CurrentVersion)
        {
            throw new TestPlanException(
                $"Test plan '{Path.GetFileName(filePath)}' has version {dto.Version} — " +
                "it was created by a newer version of BridaVan Desktop.", null);
        }

        return new TestPlan
        {
            Version = dto.Version,
            Tests = (dto.Tests ?? [])
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(NormalizeEntry)
                .ToList(),
            Devices = (dto.Devices ?? [])
                .Where(d => !string.IsNullOrWhiteSpace(d.Id))
                .Select(d => d.Id)
                .Distinct(StringComparer.Ordinal)
                .ToList(),
            CreateReport = ReportPolicies.Parse(dto.CreateReport)
        };
    }

    public void Save(string filePath)
    {
        // Creates the plans directory on first save; GetDirectoryName returns null for a bare root
        // path, which this code does not guard.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        PlanDto dto = new PlanDto
        {
            Version = Version,
            Tests = Tests.Where(t => !string.IsNullOrWhiteSpace(t)).Select(NormalizeEntry).ToList(),
            Devices = Devices.Distinct(StringComparer.Ordinal).Select(id => new DeviceDto { Id = id }).ToList(),
            CreateReport = CreateReport is { } policy ? ReportPolicies.NameOf(policy) : null
        };
        File.WriteAllText(filePath, Serializer.Serialize(dto));
    }

    /// <summary>
    /// Expands the plan's <see cref="Tests" /> entries against the project root into an ordered, distinct list of
    /// test paths. A directory entry expands to its descendant tests (at any depth, in sorted
    /// order); a file entry must be a test file and is included by its full path. Entries that are missing, not
    /// tests, or outside the project root are kept as-is in <see cref="TestPlanSelection.Unresolved" />.
    /// </summary>
    public TestPlanSelection Expand(string projectRoot)
    {
        // Trailing separators are trimmed so that containment checks and path combination see one
        // consistent root form.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));

        List<string> paths = [];
        List<string> unresolved = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        foreach (string entry in Tests)
        {
            // A null result means the entry could not be resolved; a directory with no tests
            // yields an empty list instead, so it is neither unresolved nor contributes paths.
            IReadOnlyList<string>? resolved = Resolve(entry, root);
            if (resolved is null)
            {
                unresolved.Add(entry);
                continue;
            }

            // seen.Add returns false for a path already collected, so a test reached through two
            // entries (a file and its folder) keeps only its first position. The comparison
            // ignores case, so paths differing only in case count once.
            foreach (string rel in resolved.Where(seen.Add))
            {
                paths.Add(rel);
            }
        }

        return new TestPlanSelection(paths, unresolved);
    }

    /// <summary>
    /// Resolves a single plan entry to the test paths it should run: a test file resolves to
    /// just itself, a directory resolves to every test underneath it. Returns <c>null</c> when the entry is
    /// outside the project root, does not exist, or is neither a test file nor a directory of tests.
    /// </summary>
    private static IReadOnlyList<string>? Resolve(string entry, string root)
    {
        // Entries are authored as project-relative paths with forward slashes (and may carry a trailing one for
        // directories), so normalize the separators before combining with the platform-native root.
        string relative = entry.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments, so the containment check below sees the real target
        // rather than the authored text.
        string absolute = Path.GetFullPath(Path.Combine(root, relative));

        if (!TestTree.IsWithin(absolute, root))
        {
            return null;
        }

        if (Directory.Exists(absolute))
        {
            return TestTree.CollectAllTestFiles(absolute).ToList();
        }

        // A file counts as a test only with a test extension and a stem that is not one of the
        // special stems; any other existing file is reported as unresolved.
        if (File.Exists(absolute)
            && TestTree.TestExtensions.Contains(Path.GetExtension(absolute))
            && !TestTree.SpecialStems.Contains(Path.GetFileNameWithoutExtension(absolute)))
        {
            return [absolute];
        }

        return null;
    }

    /// <summary>
    /// Trims, turns backslashes into forward slashes, then strips every leading "./", so "
    /// .\\./a/b.yaml " becomes "a/b.yaml". Load and Save both apply it, so a saved file always
    /// holds the normalized form.
    /// </summary>
    private static string NormalizeEntry(string entry)
    {
        string normalized = entry.Trim().Replace('\\', '/');
        while (normalized.StartsWith(CurrentDirectoryPrefix, StringComparison.Ordinal))
        {
            normalized = normalized[CurrentDirectoryPrefix.Length..];
        }

        return normalized;
    }

    private sealed class PlanDto
    {
        public int Version { get; set; } = CurrentVersion;
        public List<string>? Tests { get; set; }
        public List<DeviceDto>? Devices { get; set; }
        public string? CreateReport { get; set; }
    }

    private sealed class DeviceDto
    {
        public string Id { get; set; } = null!;
    }
}
