using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Shared.IO;

namespace BridaVan.Devices.Profiles;

/// <remarks>
/// Reads and writes <c>devices.json</c>.
/// </remarks>
public sealed class DevicesFile
{
    public const string FileName = "devices.json";

    /// <summary>
    /// A file that carries this key is read on the current path; only a file without it falls back
    /// to the legacy "version" key.
    /// </summary>
    internal const string SchemaVersionKey = "schemaVersion";
    public const int CurrentSchemaVersion = 3;

    internal const string LegacyVersionKey = "version";
    internal const int LegacyMaxVersion = 7;
    /// <summary>
    /// Written as "version" next to schemaVersion, one above LegacyMaxVersion, so a reader that
    /// knows only the legacy key rejects the file as too new rather than misreading it.
    /// </summary>
    public const int LegacyLineFence = 8;

    private readonly JsonSerializerOptions _json;

    /// <remarks>
    /// The catalog decides which spec types deserialize; without one,
    /// <see cref="DefaultCatalog"/> is used.
    /// </remarks>
    public DevicesFile(SpecCatalog? catalog = null)
    {
        // The options are built once here; every later read and write goes through this catalog's
        // idea of which spec types exist.
        _json = (catalog ?? DefaultCatalog()).CreateJsonOptions();
    }

    /// <remarks>
    /// The packages that carry a profile spec: the driver family
    /// (AgentOS) and the provisioning family (IdP).
    /// </remarks>
    public static SpecCatalog DefaultCatalog()
    {
        // In this build both are the declarations' own assembly, which the catalog scans itself.
        return new SpecCatalog()
            .Scan(new[] { typeof(AgentOSDriverSpec).Assembly, typeof(IdpProvisionSpec).Assembly }.Distinct().Where(a => a != typeof(SpecCatalog).Assembly).SelectMany(a => a.GetTypes()));
    }

    /// <summary>
    /// Legacy files carry no spec types, so plain camelCase options suffice and the catalog plays
    /// no part.
    /// </summary>
    private static readonly JsonSerializerOptions LegacyJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string PathIn(string projectRoot) =>
        Path.Combine(projectRoot, FileName);

    public IReadOnlyList<Profile> Read(string path) =>
        Deserialize(File.ReadAllText(path));

    public IReadOnlyList<Profile> Deserialize(string json)
    {
        using JsonDocument document =
            JsonDocument.Parse(json, default(JsonDocumentOptions));

        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException(
                $"{FileName} is {root.ValueKind.ToString().ToLowerInvariant()}, not an object with \"profiles\".");
        }

        // schemaVersion is checked before "version" because a current file carries both: the
        // legacy fence is written alongside it.
        if (root.TryGetProperty(SchemaVersionKey, out JsonElement schemaVersionElement))
        {
            int version = VersionOf(schemaVersionElement, SchemaVersionKey);
            // A newer schema could hold fields this build would silently drop, so reading stops
            // instead.
            if (version > CurrentSchemaVersion)
            {
                throw new InvalidDataException(
                    $"{FileName} schema version {version} is newer than supported ({CurrentSchemaVersion}). Upgrade the app.");
            }

            // Files of an older schema version are upgraded before reading.
            if (version < CurrentSchemaVersion)
            {
                // The upgrade runs on the raw text, so the deserialize below always sees the
                // current shape; a file already at version 3 skips it.
                json = BootTimeoutMigration.Upgrade(json);
            }

            DevicesEnvelope envelope =
                JsonSerializer.Deserialize<DevicesEnvelope>(json, _json)
                ?? throw new InvalidDataException($"{FileName} is empty or null.");

            RequireProfiles(envelope.Profiles);
            // Two id sets: every profile, and only those that are not composites, so the migration
            // that expands a composite can tell which ids are still free or are plain leaves.
            ProfileIds ids = new(
                envelope.Profiles.Select(p => p.Id),
                envelope.Profiles.Where(p => !CompositeMigration.IsComposite(p.Kind)).Select(p => p.Id));

            // SelectMany because a composite profile expands into several profiles while any other
            // kind yields exactly one.
            return envelope.Profiles.SelectMany(p => p.ToDomain(ids)).ToList();
        }

        if (root.TryGetProperty(LegacyVersionKey, out JsonElement versionElement))
        {
            int version = VersionOf(versionElement, LegacyVersionKey);
            if (version > LegacyMaxVersion)
            {
                throw new InvalidDataException(
                    $"{FileName} version {version} is newer than supported ({LegacyMaxVersion}). Upgrade the app.");
            }

            LegacyEnvelope legacy =
                JsonSerializer.Deserialize<LegacyEnvelope>(json, LegacyJsonOptions)
                ?? throw new InvalidDataException($"{FileName} is empty or null.");

            RequireProfiles(legacy.Profiles);
            ProfileIds legacyIds = new(
                legacy.Profiles.Select(p => p.Id),
                legacy.Profiles.Where(p => !CompositeMigration.IsComposite(p.Type)).Select(p => p.Id));

            return legacy.Profiles.SelectMany(p => p.ToDomain(legacyIds)).ToList();
        }

        throw new InvalidDataException(
            $"{FileName} carries neither \"schemaVersion\" nor \"version\".");
    }

    private static int VersionOf(JsonElement element, string key)
    {
        // A fraction such as 2.5, a quoted "3" or a value past Int32 range all fail here rather
        // than being rounded or parsed.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out int value))
        {
            throw new InvalidDataException(
                $"{FileName}'s \"{key}\" is {element.GetRawText()}, not a whole number.");
        }

        return value;
    }

    private static void RequireProfiles<T>(List<T>? profiles) where T : class
    {
        if (profiles is null)
        {
            throw new InvalidDataException($"{FileName}'s \"profiles\" is null, not a list.");
        }

        if (profiles.Exists(p => p is null))
        {
            throw new InvalidDataException($"{FileName} lists a profile that is null.");
        }
    }

    public string Serialize(IEnumerable<Profile> profiles)
    {
        DevicesEnvelope envelope = new()
        {
            SchemaVersion = CurrentSchemaVersion,
            Version = LegacyLineFence,
            Profiles = profiles.Select(ProfileDto.FromDomain).ToList(),
        };

        return JsonSerializer.Serialize(envelope, _json);
    }

    /// <summary>
    /// Writes go through AtomicFile so a failed or cancelled write does not leave a half-written
    /// devices.json behind.
    /// </summary>
    public Task WriteAsync(string path, IEnumerable<Profile> profiles, CancellationToken cancellationToken = default) =>
        AtomicFile.WriteAllTextAsync(path, Serialize(profiles), cancellationToken);

    public void Write(string path, IEnumerable<Profile> profiles) =>
        AtomicFile.WriteAllText(path, Serialize(profiles));

    /// <summary>
    /// Writes <c>devices.json</c> only if it does not exist.
    /// </summary>
    public void SeedIfMissing(string projectRoot, IEnumerable<Profile> profiles)
    {
        string path = PathIn(projectRoot);
        // An existing file is kept as is, even if empty or unreadable; the given profiles are only
        // a first-run seed.
        if (File.Exists(path))
        {
            return;
        }

        Write(path, profiles);
    }
}
