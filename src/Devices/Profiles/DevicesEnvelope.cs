using System.Text.Json.Serialization;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// The wire shape of the current schema: its version, the legacy version
/// fence, and the profiles.
/// </summary>
internal sealed class DevicesEnvelope
{
    public int SchemaVersion { get; set; }

    /// <summary>
    /// Nullable so a current file read without the legacy key still deserializes; Serialize always
    /// sets it to LegacyLineFence.
    /// </summary>
    public int? Version { get; set; }

    public List<ProfileDto> Profiles { get; set; } = [];
}

/// <summary>
/// The per-profile wire shape of the current schema.
/// </summary>
internal sealed class ProfileDto
{
    /// <summary>
    /// Stored as "type" on the wire to stay compatible with the legacy profile shape, which uses
    /// that key.
    /// </summary>
    [JsonPropertyName("type")] public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? DevicePrompt { get; set; }
    public string? Icon { get; set; }

    public ClientSpec? Client { get; set; }
    public DriverSpec? Driver { get; set; }
    public ProvisionSpec? Provision { get; set; }

    // The members of an environment, then the fields of the legacy composite kinds.
    public List<string>? Members { get; set; }

    public bool? IncludeDesktop { get; set; }

    public int? DisplayId { get; set; }

    public string? Host { get; set; }

    public int? Port { get; set; }

    public string? Serial { get; set; }

    public bool? IncludeWeb { get; set; }

    public string? Browser { get; set; }

    public bool? Headless { get; set; }

    public string? StartUrl { get; set; }

    public List<ComputerDto>? Computers { get; set; }

    /// <summary>
    /// Client, driver and provision are filled only for a DeviceProfile and members only for an
    /// EnvironmentProfile; the legacy composite fields are never written, so a composite read in is
    /// saved back as its expanded profiles.
    /// </summary>
    public static ProfileDto FromDomain(Profile profile) => new()
    {
        Kind = profile.Kind,
        Id = profile.Id,
        Name = profile.Name,
        Description = profile.Description,
        DevicePrompt = profile.DevicePrompt,
        Icon = profile.Icon,
        Client = (profile as DeviceProfile)?.Client,
        Driver = (profile as DeviceProfile)?.Driver,
        Provision = (profile as DeviceProfile)?.Provision,
        Members = (profile as EnvironmentProfile)?.Members.ToList(),
    };

    public IEnumerable<Profile> ToDomain(ProfileIds ids)
    {
        switch (Kind)
        {
            // "multi" and "multi-computer" are legacy composite kinds expanded on read; every
            // other kind is treated as a single device leaf.
            case "environment":
                return [this.ToEnvironment()];

            case "multi":
                // Absent legacy fields take these defaults, e.g. a multi with only a host gets
                // port 23000, display 1, desktop on and web off with chromium.
                return CompositeMigration.FromMulti(
                    Identity(),
                    new LegacyMulti(
                        Or(IncludeDesktop, true),
                        Or(Host, "localhost"),
                        Or(Port, AgentOSClientSpec.DefaultControllerPort),
                        Or(DisplayId, 1),
                        Or(Serial, string.Empty),
                        Or(IncludeWeb, false),
                        Or(Browser, "chromium"),
                        Or(Headless, false),
                        Or(StartUrl, string.Empty)),
                    ids);

            case "multi-computer":
                return CompositeMigration.FromComputers(
                    Identity(),
                    Computers ?? [],
                    ids);

            default:
                return [this.ToLeaf()];
        }
    }

    private CompositeIdentity Identity() =>
        new(this.Id, this.Name, this.Description, this.DevicePrompt, this.Icon);

    /// <remarks>
    /// An environment names its members; an absent list reads as none.
    /// </remarks>
    private EnvironmentProfile ToEnvironment() => new()
    {
        Kind = "environment",
        Id = this.Id,
        Name = this.Name,
        Description = this.Description,
        DevicePrompt = this.DevicePrompt,
        Icon = this.Icon,
        Members = this.Members ?? [],
    };

    /// <remarks>
    /// What one leaf is: a device profile, which must declare a client.
    /// </remarks>
    private DeviceProfile ToLeaf() => new()
    {
        Kind = this.Kind, Id = this.Id, Name = this.Name,
        Description = this.Description, DevicePrompt = this.DevicePrompt, Icon = this.Icon,
        Provision = this.Provision,
        // Closed at the I/O boundary: a leaf is reachable or it is not a leaf.
        Client = this.Client ?? throw new InvalidDataException(
            $"Profile '{this.Id}' ({this.Kind}) declares no client: it names a device with no way to reach it."),
        Driver = this.Driver,
    };

    private static T Or<T>(T? value, T fallback) where T : struct =>
        value ?? fallback;

    private static string Or(string? value, string fallback) =>
        value ?? fallback;
}

internal sealed class ComputerDto
{
    public string Name { get; set; } = "";

    /// <summary>
    /// These initializers are the defaults for a computer entry that omits a field, e.g. port 26000
    /// and display 1.
    /// </summary>
    public string Host { get; set; } = "localhost";

    public int Port { get; set; } = DeviceDrafts.ServicePort;

    public int Display { get; set; } = 1;

    public string? DevicePrompt { get; set; }
}

/// <summary>
/// The identity fields of a composite profile, handed to the migration that
/// expands it.
/// </summary>
internal sealed record CompositeIdentity(
    string Id,
    string Name,
    string? Description,
    string? DevicePrompt,
    string? Icon);

/// <summary>
/// The settings of a legacy <c>multi</c> profile, with defaults filled in.
/// </summary>
internal sealed record LegacyMulti(
    bool IncludeDesktop,
    string Host,
    int Port,
    int Display,
    string Serial,
    bool IncludeWeb,
    string Browser,
    bool Headless,
    string StartUrl)
{
    public LegacyHalves Halves { get; init; } = LegacyHalves.None;
}
