using BridaVan.DeviceManagement;
using BridaVan.DeviceManagement.Provisioning;
using BridaVan.Drivers;
using BridaVan.Drivers.AgentOS.Profiles;
using BridaVan.Drivers.Android;
using BridaVan.Drivers.Ios;
using BridaVan.Drivers.Multi;
using BridaVan.Drivers.Provisioning;
using BridaVan.Drivers.Web;
using BridaVan.TestCenter.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.DeviceCenter.Services;

/// <summary>
/// <para>
/// Binds the managed profile list (<see cref="DeviceProfileService"/>) to the current
/// <see cref="ProjectManager"/> project. When a project is open, the list is loaded from
/// and persisted to <c>{project}/devices.json</c> — that's how the phone profile ends up
/// alongside the project's tests and flows in git. Project switch → reload.
/// </para>
/// <para>
/// Without a project, the in-memory defaults stand. Edits write through immediately so a
/// crash between save and reconnect doesn't lose the change. The CRUD methods are awaitable
/// so callers can sequence "create → use" without races.
/// </para>
/// <para>
/// When the bound file doesn't exist (a fresh project, or one never edited under Devices),
/// the in-memory defaults are seeded and written immediately and — when a
/// <see cref="ProvisioningService"/> is wired and suggests profiles — extended
/// by default <em>provisioned</em> profiles so a new project gets a turnkey device without
/// hand-authoring one.
/// </para>
/// </summary>
public sealed class ProjectProfileBinder : IDisposable
{
    /// <summary>
    /// The file sits at the project root, so it travels with the project's other files.
    /// </summary>
    private const string FileName = "devices.json";
    /// <summary>
    /// This is written into every saved file. ReadFile rejects files with a higher version and
    /// accepts this version or any lower one.
    /// </summary>
    private const int CurrentVersion = 5;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly DeviceProfileService _profiles;
    private readonly ProjectManager _projects;
    private readonly SurfaceService _surface;
    // Optional — SeedProvisionedDefaultsAsync is the only consumer; a null value just
    // skips the auto-discover step on first open of a fresh project.
    private readonly ProvisioningService? _provisioning;
    /// <summary>
    /// This holds the path of the last bound project and is used only to tell a real project switch
    /// apart from other Changed events.
    /// </summary>
    private string? _boundProjectPath;
    /// <summary>
    /// Set when the bound project's devices.json exists but could not be read. Saves are
    /// refused while set so the file on disk is not replaced by the fallback defaults.
    /// </summary>
    private bool _readFailed;

    public ProjectProfileBinder(
        DeviceProfileService profiles,
        ProjectManager projects,
        SurfaceService surface,
        ProvisioningService? provisioning = null)
    {
        _profiles = profiles;
        _projects = projects;
        _surface = surface;
        _provisioning = provisioning;
        _projects.Changed += OnProjectChanged;
        _boundProjectPath = _projects.Current?.FullPath;
        // The initial load runs synchronously in the constructor. On a fresh project this can
        // write devices.json and start background discovery before construction finishes.
        Reload();
    }

    public string? FilePath =>
        _projects.Current is { } p ? Path.Combine(p.FullPath, FileName) : null;

    public bool CanPersist => _projects.Current is not null;

    /// <summary>
    /// Append a profile and write through. The service's collection is updated too, so the
    /// caller can immediately <see cref="DeviceProfileService.Select"/> it.
    /// </summary>
    public async Task AddAsync(DeviceProfile profile, CancellationToken ct = default)
    {
        // The file is written before the in-memory list is replaced. If SaveAsync throws, for
        // example because no project is open or the write fails, the service keeps its old list
        // and memory still matches disk.
        var next = _profiles.Profiles.Append(profile).ToList();
        await SaveAsync(next, ct);
        _profiles.ReplaceAll(next);
    }

    public async Task UpdateAsync(string id, DeviceProfile profile, CancellationToken ct = default)
    {
        // The list is matched on Id. When no profile has this id, the list is saved unchanged and
        // nothing is added. When several share it, every one of them is replaced.
        var next = _profiles.Profiles.Select(p => p.Id == id ? profile : p).ToList();
        await SaveAsync(next, ct);
        _profiles.ReplaceAll(next);
    }

    /// <summary>
    /// Remove. The currently-selected profile is not guarded here.
    /// </summary>
    public async Task RemoveAsync(string id, CancellationToken ct = default)
    {
        // Every profile with this id is removed. An id that isn't present still rewrites the file
        // with the same list.
        var next = _profiles.Profiles.Where(p => p.Id != id).ToList();
        await SaveAsync(next, ct);
        _profiles.ReplaceAll(next);
    }

    private void OnProjectChanged()
    {
        var newPath = _projects.Current?.FullPath;
        // Paths are compared case-insensitively, so reopening the same folder with different
        // casing keeps the open sessions. The reload still runs either way.
        if (!string.Equals(newPath, _boundProjectPath, StringComparison.OrdinalIgnoreCase))
        {
            // Sessions are released only when an earlier project was bound. Opening the first
            // project, starting from no project, never disconnects anything.
            var hadPrevious = _boundProjectPath is not null;
            _boundProjectPath = newPath;
            if (hadPrevious)
                _ = ReleasePreviousSessionsAsync();
        }
        // This runs on every Changed event, even when the path hasn't changed, so the list is
        // always reloaded from disk.
        Reload();
    }

    /// <summary>
    /// A second project must <em>not</em> inherit the previous one's open sessions, so all
    /// surfaces are disconnected on a project switch. Fire-and-forget: the new project still
    /// loads and runs against the newly selected profiles; this only closes the orphans.
    /// </summary>
    private async Task ReleasePreviousSessionsAsync()
    {
        // Exceptions are caught here because the task is discarded. An unobserved failure would
        // otherwise go unreported.
        try { await _surface.DisconnectAllAsync(); }
        catch (Exception ex) { Console.WriteLine($"[ProjectProfileBinder] session teardown on project switch failed: {ex.Message}"); }
    }

    /// <summary>
    /// Synchronous read: loads the project's devices.json and replaces the in-memory list.
    /// When the file is missing it is created from the defaults, and provisioned suggestions
    /// are discovered in the background.
    /// </summary>
    private void Reload()
    {
        _readFailed = false;
        if (_projects.Current is not { } project)
        {
            _profiles.ReplaceAll(DeviceProfileService.DefaultProfiles());
            return;
        }
        var path = Path.Combine(project.FullPath, FileName);

        if (!File.Exists(path))
        {
            var seed = DeviceProfileService.DefaultProfiles().ToList();
            // If the seed write fails, for example on a read-only folder, the defaults still load
            // in memory. The file stays missing, so the next reload tries to seed it again.
            try { WriteFile(path, seed); }
            catch { }
            _profiles.ReplaceAll(seed);
            // This runs after the defaults are in memory, so suggestions are appended to the
            // seeded list rather than replacing it.
            _ = SeedProvisionedDefaultsAsync(path);
            return;
        }
        try
        {
            var loaded = ReadFile(path);
            _profiles.ReplaceAll(loaded);
        }
        catch
        {
            // Corrupt or unreadable — better to show something usable than a blank list.
            // The user can open the file in an editor to fix the broken JSON.
            _profiles.ReplaceAll(DeviceProfileService.DefaultProfiles());
            _readFailed = true;
        }
    }

    /// <summary>
    /// Runs after the in-memory defaults are in place. When the provisioning service is wired,
    /// asks it for default <em>provisioned</em> profiles and appends whatever isn't already in
    /// the list, then writes the result to the project file. Discovery is async so the rail
    /// isn't blocked on it; the defaults are applied eagerly.
    /// </summary>
    private async Task SeedProvisionedDefaultsAsync(string path)
    {
        // With no provisioning service, the project keeps just the plain defaults that were
        // already written.
        if (_provisioning is null) return;
        try
        {
            var suggested = await _provisioning.SuggestDefaultsAsync();
            // An empty suggestion list leaves the seeded file as it is.
            if (suggested.Count == 0) return;
            // The project may have been switched while discovery ran.
            if (!string.Equals(FilePath, path, StringComparison.OrdinalIgnoreCase)) return;
            // A suggestion whose Id is already in the list is skipped, so seeding never duplicates
            // an id.
            var existing = _profiles.Profiles.Select(p => p.Id).ToHashSet();
            var additions = suggested.Where(d => !existing.Contains(d.Id)).ToList();
            if (additions.Count == 0) return;
            var next = _profiles.Profiles.Concat(additions).ToList();
            // A failed write still applies the additions in memory. They reach the file on the
            // next successful save.
            try { WriteFile(path, next); }
            catch { }
            _profiles.ReplaceAll(next);
        }
        catch
        {
            // Discovery is best-effort — the defaults are already in place and usable.
        }
    }

    private async Task SaveAsync(IList<DeviceProfile> profiles, CancellationToken ct)
    {
        // Edits are refused without a project, so a caller should check CanPersist first. The
        // in-memory defaults can't be edited in that state.
        if (_projects.Current is null)
            throw new InvalidOperationException("No project is open — can't persist profiles.");
        if (_readFailed)
            throw new InvalidOperationException("devices.json could not be read — fix the file and reopen the project before editing profiles.");
        var path = Path.Combine(_projects.Current.FullPath, FileName);
        var envelope = ToEnvelope(profiles);
        var json = JsonSerializer.Serialize(envelope, JsonOptions);
        // Async write — the UI awaits this so the new row isn't just sitting in memory
        // when the next click fires.
        await File.WriteAllTextAsync(path, json, ct);
    }

    private static void WriteFile(string path, IList<DeviceProfile> profiles)
    {
        var envelope = ToEnvelope(profiles);
        var json = JsonSerializer.Serialize(envelope, JsonOptions);
        // This is synchronous because Reload is synchronous and runs from the constructor and from
        // the Changed handler.
        File.WriteAllText(path, json);
    }

    private static IList<DeviceProfile> ReadFile(string path)
    {
        var json = File.ReadAllText(path);
        // A file containing the literal "null" deserializes to null and is treated as corrupt.
        // Missing properties take the DTO defaults.
        var envelope = JsonSerializer.Deserialize<Envelope>(json, JsonOptions)
                       ?? throw new InvalidDataException("devices.json is empty or null.");
        // A file written by a newer build is refused rather than read lossily. Reload then shows
        // the defaults, and the newer file stays on disk; saves are refused until it is read.
        if (envelope.Version > CurrentVersion)
            throw new InvalidDataException($"devices.json version {envelope.Version} is newer than supported ({CurrentVersion}). Upgrade the app.");
        return envelope.Profiles.Select(p => p.ToDomain()).ToList();
    }

    private static Envelope ToEnvelope(IEnumerable<DeviceProfile> profiles) => new()
    {
        Version = CurrentVersion,
        Profiles = profiles.Select(ProfileDto.FromDomain).OfType<ProfileDto>().ToList(),
    };

    public void Dispose()
    {
        _projects.Changed -= OnProjectChanged;
    }

    // ---------- DTOs ----------

    private sealed class Envelope
    {
        public int Version { get; set; }
        public List<ProfileDto> Profiles { get; set; } = new();
    }

    private sealed class ProfileDto
    {
        // Discriminator values stored in devices.json.
        private const string AgentOsType = "agent-os";
        private const string WebBrowserType = "web-browser";
        private const string AndroidType = "android";
        private const string IosType = "ios";
        private const string MultiType = "multi";
        private const string MultiComputerType = "multi-computer";

        public string? Type { get; set; }
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? DevicePrompt { get; set; }
        public string? Icon { get; set; }

        // AgentOS
        public string Host { get; set; } = "localhost";
        /// <summary>
        /// These defaults apply when the JSON omits the property. Port defaults to 23000 here and
        /// to 26000 in ComputerDto.
        /// </summary>
        public int Port { get; set; } = 23000;
        public int DisplayId { get; set; } = 1;
        public bool UseSystemProxy { get; set; } = false;

        // Web (browser)
        public string Browser { get; set; } = "chrome";
        public bool Headless { get; set; }
        public string StartUrl { get; set; } = "";

        // Android
        public string Serial { get; set; } = "";

        // iOS simulator
        public string Udid { get; set; } = "";
        public bool Managed { get; set; }

        // Multi
        public bool IncludeDesktop { get; set; } = true;
        public bool IncludeWeb { get; set; }

        // MultiComputer
        public List<ComputerDto>? Computers { get; set; }

        // Provision (cross-cutting)
        public ProvisionDto? Provision { get; set; }

        public static ProfileDto? FromDomain(DeviceProfile profile)
        {
            // Each domain profile type has its own connection shape; we serialize the
            // discriminator + per-type fields so the loaded form round-trips cleanly.
            var dto = profile switch
            {
                AgentOSStandaloneProfile p => new ProfileDto
                {
                    Type = AgentOsType,
                    Id = p.Id, Name = p.Name, Description = p.Description,
                    DevicePrompt = p.DevicePrompt, Icon = p.Icon,
                    Host = p.Host, Port = p.Port,
                    DisplayId = p.Display.Id ?? 1, UseSystemProxy = p.UseSystemProxy,
                },
                WebBrowserProfile w => new ProfileDto
                {
                    Type = WebBrowserType,
                    Id = w.Id, Name = w.Name, Description = w.Description,
                    DevicePrompt = w.DevicePrompt, Icon = w.Icon,
                    Browser = w.Browser, Headless = w.Headless, StartUrl = w.StartUrl,
                },
                AndroidDeviceProfile a => new ProfileDto
                {
                    Type = AndroidType,
                    Id = a.Id, Name = a.Name, Description = a.Description,
                    DevicePrompt = a.DevicePrompt, Icon = a.Icon,
                    Serial = a.Serial,
                },
                MultiSurfaceProfile m => new ProfileDto
                {
                    Type = MultiType,
                    Id = m.Id, Name = m.Name, Description = m.Description,
                    DevicePrompt = m.DevicePrompt, Icon = m.Icon,
                    Serial = m.AndroidSerial,
                    DisplayId = m.DesktopDisplay,
                    Host = m.DesktopHost, Port = m.DesktopPort,
                    IncludeDesktop = m.IncludeDesktop, IncludeWeb = m.IncludeWeb,
                    Browser = m.Browser, Headless = m.Headless, StartUrl = m.StartUrl,
                },
                MultiComputerProfile g => new ProfileDto
                {
                    Type = MultiComputerType,
                    Id = g.Id, Name = g.Name, Description = g.Description,
                    DevicePrompt = g.DevicePrompt, Icon = g.Icon,
                    Computers = g.Computers.Select(c => new ComputerDto
                    {
                        Name = c.Name, Host = c.Host, Port = c.Port, Display = c.Display,
                    }).ToList(),
                },
                IosSimulatorProfile i => new ProfileDto
                {
                    Type = IosType,
                    Id = i.Id, Name = i.Name, Description = i.Description,
                    DevicePrompt = i.DevicePrompt, Icon = i.Icon,
                    Host = i.Host, Port = i.Port,
                    Udid = i.Udid, Managed = i.Managed,
                },
                _ => null,
            };
            if (dto is not null) dto.Provision = ProvisionDto.FromDomain(profile.Provision);
            return dto;
        }

        public DeviceProfile ToDomain()
        {
            switch (Type)
            {
                case WebBrowserType:
                {
                    var profile = new WebBrowserProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        Browser = Browser, Headless = Headless, StartUrl = StartUrl,
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
                case AndroidType:
                {
                    var profile = new AndroidDeviceProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        Serial = Serial,
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
                case MultiType:
                {
                    var profile = new MultiSurfaceProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        AndroidSerial = Serial,
                        DesktopDisplay = DisplayId, DesktopHost = Host, DesktopPort = Port,
                        IncludeDesktop = IncludeDesktop, IncludeWeb = IncludeWeb,
                        Browser = Browser, Headless = Headless, StartUrl = StartUrl,
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
                case MultiComputerType:
                {
                    var profile = new MultiComputerProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        Computers = (Computers ?? new()).Select(c => new ComputerRef
                        {
                            Name = c.Name, Host = c.Host, Port = c.Port, Display = c.Display,
                        }).ToList(),
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
                case IosType:
                {
                    var profile = new IosSimulatorProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        Host = Host, Port = Port,
                        Udid = Udid, Managed = Managed,
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
                // Any type string not listed above, including null or a misspelled one, loads as
                // an agent-os profile. A profile from a newer build therefore comes back as a
                // desktop profile with default host and port, and the next save overwrites it in
                // that shape.
                default: // AgentOsType + any unknown — default keeps a corrupt file readable
                {
                    var profile = new AgentOSStandaloneProfile
                    {
                        Id = Id, Name = Name, Description = Description,
                        DevicePrompt = DevicePrompt, Icon = Icon,
                        Host = Host, Port = Port,
                        Display = new DisplayConfig { Id = DisplayId },
                        UseSystemProxy = UseSystemProxy,
                        UserSession = new UserSessionConfig
                        {
                            Acquire = new CurrentConfig(), Mode = new ForegroundConfig(),
                        },
                        Provision = Provision?.ToDomain(),
                    };
                    return profile;
                }
            }
        }

        public sealed class ComputerDto
        {
            public string Name { get; set; } = "";
            public string Host { get; set; } = "localhost";
            public int Port { get; set; } = 26000;
            public int Display { get; set; } = 1;
        }

        /// <summary>
        /// Cross-cutting provision block. Enum values are stored by name and the options
        /// as a string map.
        /// </summary>
        public sealed class ProvisionDto
        {
            public string TargetType { get; set; } = "";
            public string Platform { get; set; } = "";
            public string Version { get; set; } = "";
            public string Form { get; set; } = "";
            public string ProviderId { get; set; } = "";
            public Dictionary<string, string> Options { get; set; } = new();
            public string OnConnect { get; set; } = "";
            public string OnDisconnect { get; set; } = "";
            public int? BootTimeoutMs { get; set; }

            public static ProvisionDto? FromDomain(ProvisionSpec? s)
            {
                if (s is null) return null;
                return new ProvisionDto
                {
                    TargetType = s.Target.Type.ToString(),
                    Platform = s.Target.Platform.ToString(),
                    Version = s.Target.Version,
                    Form = s.Target.Form.ToString(),
                    ProviderId = s.ProviderId,
                    Options = new Dictionary<string, string>(s.Options.Values),
                    OnConnect = s.Lifecycle.OnConnect.ToString(),
                    OnDisconnect = s.Lifecycle.OnDisconnect.ToString(),
                    BootTimeoutMs = s.BootTimeout is { } t ? (int)t.TotalMilliseconds : null,
                };
            }

            /// <summary>
            /// Enum.Parse throws when a stored name doesn't match a member, and an empty string
            /// never matches. One bad provision block fails ReadFile for the whole file, and Reload
            /// then falls back to the defaults.
            /// </summary>
            public ProvisionSpec ToDomain() => new(
                new TargetSpec(
                    Enum.Parse<TargetType>(TargetType),
                    Enum.Parse<BridaVan.Drivers.Provisioning.Platform>(Platform),
                    Version,
                    Enum.Parse<BridaVan.Drivers.Provisioning.FormFactor>(Form)),
                ProviderId,
                new OptionValues(Options ?? new Dictionary<string, string>()),
                new Lifecycle(
                    Enum.Parse<CreatePolicy>(OnConnect),
                    Enum.Parse<TeardownPolicy>(OnDisconnect)),
                BootTimeoutMs is { } ms ? TimeSpan.FromMilliseconds(ms) : null);
        }
    }
}
