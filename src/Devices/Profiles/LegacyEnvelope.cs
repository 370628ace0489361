using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// devices.json before the schema line (<c>"version"</c> 1–7): flat profiles whose
/// <c>type</c> says what they are, with the connection in plain fields instead of specs.
/// </summary>
internal sealed class LegacyEnvelope
{
    public int Version { get; set; }

    public List<LegacyProfileDto> Profiles { get; set; } = [];
}

/// <summary>One profile of a legacy devices.json.</summary>
internal sealed class LegacyProfileDto
{
    public string Type { get; set; } = "";
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? DevicePrompt { get; set; }
    public string? Icon { get; set; }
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

    /// <summary>The profiles this one is now: composites go through <see cref="ProfileDto.ToDomain"/>, leaves get their specs.</summary>
    public IEnumerable<Profile> ToDomain(ProfileIds ids)
    {
        // Every field is carried over, Type as Kind, so composites and unknown types take the
        // current path unchanged.
        var dto = new ProfileDto
        {
            Kind = Type, Id = Id, Name = Name, Description = Description, DevicePrompt = DevicePrompt, Icon = Icon,
            Members = Members, IncludeDesktop = IncludeDesktop, DisplayId = DisplayId, Host = Host, Port = Port,
            Serial = Serial, IncludeWeb = IncludeWeb, Browser = Browser, Headless = Headless, StartUrl = StartUrl,
            Computers = Computers,
        };
        switch (Type)
        {
            // agent-os becomes a computer composite directly, with the default host and controller
            // port and display 1 when unset.
            case "agent-os":
                var computer = CompositeMigration.Computer(Id, Name, Host ?? AgentOSClientSpec.DefaultHost,
                    Port ?? AgentOSClientSpec.DefaultControllerPort, DisplayId ?? 1, DevicePrompt);
                // The stored description is kept, and the icon falls back to the computer's own.
                return [computer with { Description = Description, Icon = Icon ?? computer.Icon }];
            case "android":
                // A missing serial becomes "".
                dto.Client = new AndroidClientSpec(Serial ?? "");
                break;
            case "web-browser":
                // A missing browser gives chromium, headed; a null start page stays null.
                dto.Client = new WebClientSpec(Browser: Browser ?? "chromium", Headless: Headless ?? false, StartUrl: StartUrl);
                break;
        }

        // Types other than the three above reach here with no client set.
        return dto.ToDomain(ids);
    }
}
