using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Drafts;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.IosSimulator;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Services;
using System.Globalization;

namespace BridaVan.Devices.Profiles;

/// <summary>
/// Turns a device draft into a project profile.
/// </summary>
public static class DraftProfiles
{
    private const string WindowWidth = "window_width";
    private const string WindowHeight = "window_height";

    private static readonly string[] WebBrowserSettings = { WindowWidth, WindowHeight };

    /// <summary>
    /// Builds the profile a draft stands for, without persisting it.
    /// </summary>
    public static ProfileBuildResult Build(DeviceDraft draft, IReadOnlyList<Profile> profiles)
    {
        // An error here means an id was given but names no stored profile, or one of another kind;
        // a blank id returns no profile and no error, so the draft is treated as new.
        var (stored, error) = Stored(draft, profiles);
        if (error is not null)
        {
            return ProfileBuildResult.Fail(error);
        }
        var (identity, identityError) = IdentityOf(draft, stored, profiles);
        // The identity is null exactly when an error was found; the fallback message only guards
        // the type and repeats the name rule.
        if (identity is null)
        {
            return ProfileBuildResult.Fail(identityError ?? "Name is required.");
        }

        // WebBrowser is routed here directly, so it skips the generic settings check below and
        // validates its own settings with the window size keys allowed; every other kind in the
        // fallback arm must carry no extra settings at all.
        return draft.Kind switch
        {
            DeviceDraftKind.Companion => CompanionDraft.Build(identity, draft.Settings),
            DeviceDraftKind.RemoteVm => RemoteVmDraft.Build(identity, draft.Settings),
            DeviceDraftKind.WebBrowser => WebBrowser(identity, draft),
            _ => new DraftSettings(draft.Settings, draft.Kind, Array.Empty<string>()).Error is { } settingsError
                ? ProfileBuildResult.Fail(settingsError)
                : FieldKind(identity, draft, profiles),
        };
    }

    private static ProfileBuildResult FieldKind(DeviceIdentity identity, DeviceDraft draft,
        IReadOnlyList<Profile> profiles) => draft.Kind switch
        {
            DeviceDraftKind.LocalComputer => Computer(identity, draft),
            DeviceDraftKind.WebBrowser => WebBrowser(identity, draft),
            DeviceDraftKind.AndroidDevice => AndroidDevice(identity, draft),
            DeviceDraftKind.AndroidEmulator => AndroidEmulator(identity, draft, profiles),
            DeviceDraftKind.IosSimulator => Ios(identity, draft, profiles),
            _ => Environment(identity, draft, profiles),
        };

    /// <summary>
    /// Builds the profile and returns the project's profile list with it added.
    /// </summary>
    public static (Profile Saved, IReadOnlyList<Profile> Profiles) Apply(
        DeviceDraft draft, IReadOnlyList<Profile> profiles)
    {
        var result = Build(draft, profiles);
        // Build returns either a profile or an error, so when the profile is missing the error is
        // set.
        var saved = result.Profile ?? throw new ArgumentException(result.Error!);

        IReadOnlyList<Profile> updated;
        // Replacing in place keeps the profile's position in the list; only a new id is appended
        // at the end.
        if (profiles.Any(p => p.Id == saved.Id))
        {
            var list = new List<Profile>();
            list.AddRange(profiles.Select(p => p.Id == saved.Id ? saved : p));
            updated = list;
        }
        else
        {
            updated = [.. profiles, saved];
        }

        // The whole updated list is checked, not just the saved profile, so a change that breaks
        // another profile, such as a group member, is refused here too.
        var problems = new DeviceList(updated).Check();
        if (problems is not null && problems.Count > 0)
        {
            throw new ArgumentException(string.Join(" ", problems.Select(error => error.ErrorMessage)));
        }
        return (saved, updated);
    }

    /// <summary>
    /// The step kind a stored profile falls under. A remote VM is checked first.
    /// </summary>
    public static DeviceDraftKind KindOf(Profile profile) => profile switch
    {
        EnvironmentProfile => DeviceDraftKind.Environment,
        DeviceProfile { Client: AgentOSClientSpec, Provision: not null } => DeviceDraftKind.RemoteVm,
        DeviceProfile { Client: WebClientSpec } => DeviceDraftKind.WebBrowser,
        DeviceProfile { Client: CompanionClientSpec } => DeviceDraftKind.Companion,
        _ => MobileKindOf(profile),
    };

    /// <summary>
    /// A stored profile rendered as the draft settings that would rebuild it.
    /// </summary>
    public static IReadOnlyList<DeviceSetting> SettingsOf(Profile profile)
    {
        // The first matching arm wins, so a remote VM's Idp provision is listed before the general
        // provision arm.
        IEnumerable<DeviceSetting> extra = profile switch
        {
            EnvironmentProfile environment => [new DeviceSetting("members", string.Join(", ", environment.Members))],
            DeviceProfile { Provision: IdpProvisionSpec remote } => RemoteVmDraft.SettingsOf(remote),
            DeviceProfile { Provision: { } provision } => ProvisionSettings(provision),
            DeviceProfile device => ClientSettings(device.Client),
            _ => [],
        };

        // Description and prompt always come first, even when null, so every kind lists the same
        // two leading settings.
        List<DeviceSetting> settings =
        [
            new("description", profile.Description),
            new("device_prompt", profile.DevicePrompt),
        ];
        settings.AddRange(extra);
        return settings;
    }

    /// <summary>
    /// An Android client with no provision is a physical device; any provision at all makes it an
    /// emulator. Every profile left over is taken as a local computer.
    /// </summary>
    private static DeviceDraftKind MobileKindOf(Profile profile) => profile switch
    {
        DeviceProfile { Client: AndroidClientSpec, Provision: null } => DeviceDraftKind.AndroidDevice,
        DeviceProfile { Client: AndroidClientSpec } => DeviceDraftKind.AndroidEmulator,
        DeviceProfile { Client: IosClientSpec } => DeviceDraftKind.IosSimulator,
        _ => DeviceDraftKind.LocalComputer,
    };

    private static (Profile? Profile, string? Error) Stored(DeviceDraft draft,
        IReadOnlyList<Profile> profiles)
    {
        if (string.IsNullOrWhiteSpace(draft.Id))
        {
            return (null, null);
        }
        var id = draft.Id.Trim();
        var stored = profiles.FirstOrDefault(p => p.Id == id);
        if (stored is null)
        {
            return (null, $"The project has no device '{id}'.");
        }
        // A stored profile cannot change kind through an edit, because each kind builds a
        // different client and provision shape.
        var kind = KindOf(stored);
        if (kind != draft.Kind)
        {
            return (null,
                $"The device '{id}' is of the kind {DeviceDraftKinds.Name(kind)}. Remove it and add a device of the kind {DeviceDraftKinds.Name(draft.Kind)} instead.");
        }
        return (stored, null);
    }

    private static (DeviceIdentity? Identity, string? Error) IdentityOf(DeviceDraft draft,
        Profile? stored, IReadOnlyList<Profile> profiles)
    {
        // A blank draft name keeps the stored name, so an edit that leaves the name empty renames
        // nothing; a new draft with a blank name has no fallback and fails.
        var name = !string.IsNullOrWhiteSpace(draft.Name) ? draft.Name.Trim() : stored?.Name;
        if (string.IsNullOrEmpty(name))
        {
            return (null, "Name is required.");
        }
        // A stored profile keeps its id even when renamed, so the name only shapes the id of a new
        // profile.
        var id = stored is null ? ProfileNaming.Slugify(name) : stored.Id;
        if (id.Length == 0)
        {
            return (null, $"The name '{name}' gives no id. Use letters or digits.");
        }
        // The clash check runs only for new profiles, because a stored profile's id is always
        // already in the list.
        if (stored is null && profiles.Any(p => p.Id == id))
        {
            return (null, $"A profile with id '{id}' already exists. Pick a different name.");
        }
        return (Identity(id, name, draft, stored), null);
    }

    /// <summary>
    /// Null draft fields fall back to the stored values, but an empty string is not null and so
    /// replaces a stored description or prompt.
    /// </summary>
    private static DeviceIdentity Identity(string id, string name, DeviceDraft draft, Profile? stored) => new(
        Id: id,
        Name: name,
        Description: draft.Description ?? stored?.Description,
        DevicePrompt: draft.DevicePrompt ?? stored?.DevicePrompt)
    {
        Stored = stored,
        ConnectTimeoutMs = (stored as DeviceProfile)?.Client?.ConnectTimeoutMs,
    };

    private static ProfileBuildResult Computer(DeviceIdentity identity, DeviceDraft draft)
    {
        var storedClient = identity.StoredDevice?.Client as AgentOSClientSpec;
        var existing = storedClient ?? new AgentOSClientSpec("localhost", AgentOSClientSpec.DefaultControllerPort, false, null);
        var host = (draft.Host ?? existing.Host).Trim();
        // A blank host is treated as local, the same as a loopback name.
        var local = host.Length == 0 || AgentOSClientSpec.IsLoopbackHost(host);
        // A new non-loopback host defaults to port 26000, while a loopback or blank host keeps
        // 23000; a stored client keeps its own port whatever host is picked.
        var port = draft.Port ?? (storedClient is null && !local ? DeviceDrafts.ServicePort : existing.Port);
        return DeviceDrafts.Computer(identity, local, host, port, DisplayIdOf(identity.StoredDevice),
            existing.UseProxy, existing.ControllerPath);
    }

    /// <summary>
    /// The display a stored computer points at, or the first one.
    /// </summary>
    private static int DisplayIdOf(DeviceProfile? stored) =>
        (stored?.Driver as AgentOSDriverSpec)?.Display?.Id ?? 1;

    private static PixelSize? WindowSizeOf(DraftSettings settings, WebClientSpec client)
    {
        // Each dimension falls back to the stored size on its own; a size is set only when both
        // end up present, so a lone width gives no window size.
        var width = settings.Optional(WindowWidth, client.WindowSize?.Width);
        var height = settings.Optional(WindowHeight, client.WindowSize?.Height);
        return width is not null && height is not null ? new PixelSize(width.Value, height.Value) : null;
    }

    private static IEnumerable<DeviceSetting> WebSettings(WebClientSpec web) =>
    [
        new("browser", web.Browser),
        new("start_url", web.StartUrl),
        new("headless", Flag(web.Headless)),
        .. web.WindowSize is { } size
            ? new[]
            {
                new DeviceSetting(WindowWidth, size.Width.ToString(CultureInfo.InvariantCulture)),
                new DeviceSetting(WindowHeight, size.Height.ToString(CultureInfo.InvariantCulture)),
            }
            : Array.Empty<DeviceSetting>(),
    ];

    private static ProfileBuildResult WebBrowser(DeviceIdentity identity, DeviceDraft draft)
    {
        var settings = new DraftSettings(draft.Settings, DeviceDraftKind.WebBrowser, WebBrowserSettings);
        if (settings.Error is { } error)
        {
            return ProfileBuildResult.Fail(error);
        }
        var stored = identity.StoredDevice?.Client as WebClientSpec
            ?? new WebClientSpec("chromium", false, DeviceDrafts.DefaultDownloadDirectory, null, null);
        try
        {
            // A new browser draft starts from chromium, not headless, with no start URL, and the
            // download directory is never taken from the draft.
            return DeviceDrafts.WebBrowser(identity,
                draft.Browser?.Trim().ToLowerInvariant() ?? stored.Browser,
                draft.Headless ?? stored.Headless,
                draft.StartUrl ?? stored.StartUrl,
                stored.DownloadDirectory,
                WindowSizeOf(settings, stored));
        }
        catch (FormatException formatError)
        {
            return ProfileBuildResult.Fail(formatError.Message);
        }
    }

    private static ProfileBuildResult AndroidDevice(DeviceIdentity identity, DeviceDraft draft) =>
        DeviceDrafts.AndroidDevice(identity,
            draft.Serial ?? (identity.StoredDevice?.Client as AndroidClientSpec)?.Serial);

    private static ProfileBuildResult AndroidEmulator(DeviceIdentity identity, DeviceDraft draft,
        IReadOnlyList<Profile> profiles)
    {
        // A new emulator starts from a persistent lifecycle with no system image or device
        // definition; only the lifecycle preset and timeout are carried over from the stored spec.
        var stored = identity.StoredDevice?.Provision as AndroidProvisionSpec
            ?? new AndroidProvisionSpec(BridaVan.Devices.Declarations.Provisioning.Lifecycle.Persistent, null, "", null, null, false);
        return DeviceDrafts.AndroidEmulator(identity,
            draft.SystemImage ?? stored.SystemImage,
            draft.DeviceDefinition ?? stored.DeviceDefinition,
            draft.Headless ?? stored.Headless,
            ProfileEditorLifecycle.PresetName(stored.Lifecycle),
            stored.TimeoutMs,
            profiles);
    }

    private static ProfileBuildResult Ios(DeviceIdentity identity, DeviceDraft draft,
        IReadOnlyList<Profile> profiles)
    {
        var stored = identity.StoredDevice;
        // Without a stored profile, a host means connecting to a running server.
        var connecting = stored is null
            ? !string.IsNullOrWhiteSpace(draft.Host)
            : stored.Provision is null;
        if (connecting)
        {
            return IosConnection(identity, draft);
        }
        var spec = stored?.Provision as IosProvisionSpec
            ?? new IosProvisionSpec(BridaVan.Devices.Declarations.Provisioning.Lifecycle.Persistent, null, "", null, null, false);
        return DeviceDrafts.IosSimulator(identity,
            draft.DeviceType ?? spec.DeviceType,
            draft.Runtime ?? spec.Runtime,
            draft.Headless ?? spec.Headless,
            ProfileEditorLifecycle.PresetName(spec.Lifecycle),
            spec.TimeoutMs,
            profiles);
    }

    private static ProfileBuildResult IosConnection(DeviceIdentity identity, DeviceDraft draft)
    {
        var stored = identity.StoredDevice?.Client as IosClientSpec
            ?? new IosClientSpec("", false, "localhost", IosClientSpec.DefaultCompanionPort);
        return DeviceDrafts.IosConnection(identity,
            draft.Host ?? stored.Host,
            draft.Port ?? stored.Port,
            stored.Udid);
    }

    private static ProfileBuildResult Environment(DeviceIdentity identity, DeviceDraft draft,
        IReadOnlyList<Profile> profiles)
    {
        // Null members keep the stored group members; an empty list given by the draft clears
        // them.
        var members = draft.Members ?? (identity.Stored as EnvironmentProfile)?.Members ?? Array.Empty<string>();
        // Members are resolved against the list before this profile is added, so a group cannot
        // name itself when first created.
        return DeviceDrafts.Environment(identity, members, id => profiles.FirstOrDefault(p => p.Id == id));
    }

    private static IEnumerable<DeviceSetting> ProvisionSettings(ProvisionSpec provision) => provision switch
    {
        AndroidProvisionSpec emulator =>
        [
            new DeviceSetting("avd_name", emulator.AvdName),
            new DeviceSetting("system_image", emulator.SystemImage),
            new DeviceSetting("device_definition", emulator.DeviceDefinition),
            new DeviceSetting("headless", Flag(emulator.Headless)),
        ],
        IosProvisionSpec simulator =>
        [
            new DeviceSetting("simulator_name", simulator.SimName),
            new DeviceSetting("device_type", simulator.DeviceType),
            new DeviceSetting("runtime", simulator.Runtime),
            new DeviceSetting("headless", Flag(simulator.Headless)),
        ],
        _ => Array.Empty<DeviceSetting>(),
    };

    private static IEnumerable<DeviceSetting> ClientSettings(ClientSpec? client) => client switch
    {
        AgentOSClientSpec agentOS =>
        [
            new DeviceSetting("host", agentOS.Host),
            new DeviceSetting("port", Number(agentOS.Port)),
        ],
        WebClientSpec web => WebSettings(web),
        AndroidClientSpec android => [new DeviceSetting("serial", android.Serial)],
        IosClientSpec ios =>
        [
            new DeviceSetting("host", ios.Host),
            new DeviceSetting("port", Number(ios.Port)),
        ],
        CompanionClientSpec companion => CompanionDraft.SettingsOf(companion),
        _ => [],
    };

    /// <summary>
    /// Flags and numbers are written in invariant form so they read back the same under any
    /// culture.
    /// </summary>
    private static string Flag(bool value) => value ? "true" : "false";

    private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
}
