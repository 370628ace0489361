using System;
using System.Collections.Generic;
using System.Linq;
using BridaVan.AppData;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.DeviceCenter.Components.ProfileEditors;
using BridaVan.Devices.Drivers.AgentOS;
using BridaVan.Devices.Materialization.AndroidEmulator;
using BridaVan.Devices.Materialization.Idp;
using BridaVan.Devices.Materialization.IosSimulator;

namespace BridaVan.Devices.Profiles;

/// <summary>Pure wizard assembly: raw form state -> a validated device Profile, or an inline error to show the tester.</summary>
public static class DeviceDrafts
{
    /// <summary>
    /// Port a localhost client falls back to when no stored one exists; ServicePort below is the
    /// default for new VM clients.
    /// </summary>
    public const int AppManagedPort = 23000;
    public const int ServicePort = 26000;
    public const int DefaultDisplayId = 1;
    public const string DefaultBrowser = "chromium";
    public static readonly string DefaultDownloadDirectory = "${run.agent-workspace}/downloads";
    public static IReadOnlyList<string> Browsers { get; } = ["chromium", "firefox", "webkit"];
    private const int MinPort = 1;
    private const int MaxPort = ushort.MaxValue;
    private const string PortError = "Port must be between 1 and 65535.";
    private const string PhoneIcon = "smartphone";

    public static ProfileBuildResult Computer(DeviceIdentity identity, bool local, string host, int port, int displayId, bool useSystemProxy,
        string controllerPath)
    {
        // A local computer always resolves to a loopback host, so any other typed host is replaced
        // by "localhost" instead of being rejected.
        string trimmedHost = ComputerHost(local, host);
        string? error = ComputerError(trimmedHost, port, displayId);
        if (error is not null) return ProfileBuildResult.Fail(error);
        AgentOSDriverSpec? storedDriver = identity.StoredDevice?.Driver as AgentOSDriverSpec;
        // System proxy is forced off for local hosts, since loopback traffic never goes through
        // one even when the box is ticked.
        var client = new AgentOSClientSpec(Host: trimmedHost, Port: port, UseProxy: !local && useSystemProxy,
            ControllerPath: Blank(controllerPath)) { ConnectTimeoutMs = identity.ConnectTimeoutMs };
        // Display and user session are carried over from the stored driver so a save never drops
        // settings this form does not show.
        var driver = new AgentOSDriverSpec(Display: Display(storedDriver?.Display, displayId), UserSession: storedDriver?.UserSession);
        return ProfileBuildResult.Ok(Device(identity, "agent-os", local ? "laptop" : "cloud") with
        {
            Client = client,
            Driver = driver,
        });
    }

    private static string ComputerHost(bool local, string host)
    {
        string trimmed = host?.Trim() ?? "";
        // Blank input on a local computer also becomes "localhost", so the required-host check
        // only fails for remote ones.
        return local && !AgentOSClientSpec.IsLoopbackHost(trimmed) ? "localhost" : trimmed;
    }

    private static string? ComputerError(string host, int port, int displayId)
    {
        if (host.Length == 0) return "Host is required.";
        if (port is < MinPort or > MaxPort) return PortError;
        // Checks run in order host, port, display, and only the first failure is reported.
        return displayId >= 1 ? null : "Display id must be ≥ 1.";
    }

    public static ProfileBuildResult WebBrowser(DeviceIdentity identity, string browser, bool headless, string? startUrl,
        string? downloadDirectory, PixelSize? windowSize = null)
    {
        string? trimmedUrl = startUrl?.Trim();
        // An empty or whitespace URL means no start page and is stored as null; only a non-empty
        // value must parse as absolute.
        if (trimmedUrl is { Length: > 0 } && !Uri.TryCreate(trimmedUrl, UriKind.Absolute, out _))
            return ProfileBuildResult.Fail("Start URL must be a full URL (e.g. https://example.com).");
        if (!Browsers.Contains(browser))
            return ProfileBuildResult.Fail($"Browser must be {string.Join(", ", Browsers)}, not '{browser}'.");
        // Only browsers that take a window size keep one; for the others it is dropped rather than rejecting the profile.
        PixelSize? effectiveWindowSize = WebClientSpec.TakesWindowSize(browser) ? windowSize : null;
        // A zero or negative width or height fails, but a null size passes and leaves the size to
        // the browser.
        if (effectiveWindowSize is { Width: <= 0 } or { Height: <= 0 })
            return ProfileBuildResult.Fail("The window's width and height must be at least 1 pixel.");
        return ProfileBuildResult.Ok(Device(identity, "web-browser", "globe") with
        {
            Client = new WebClientSpec(Browser: browser, Headless: headless, DownloadDirectory: downloadDirectory, StartUrl: trimmedUrl is { Length: > 0 } ? trimmedUrl : null,
                WindowSize: effectiveWindowSize) { ConnectTimeoutMs = identity.ConnectTimeoutMs },
        });
    }

    public static ProfileBuildResult AndroidDevice(DeviceIdentity identity, string serial)
    {
        string trimmedSerial = serial?.Trim() ?? "";
        if (trimmedSerial.Length == 0) return ProfileBuildResult.Fail("adb serial is required — what `adb devices` prints.");
        return ProfileBuildResult.Ok(Device(identity, "android", PhoneIcon) with { Client = new AndroidClientSpec(trimmedSerial) { ConnectTimeoutMs = identity.ConnectTimeoutMs } });
    }

    /// <summary>The AVD filename this profile owns — <see cref="AndroidProvisionSpec.AvdName"/> once stored, else a first-save derivation.</summary>
    public static string AvdName(Profile? stored, string name)
        => (stored as DeviceProfile)?.Provision is AndroidProvisionSpec { AvdName: { Length: > 0 } avdName } ? avdName
            : ProfileNaming.DeriveAvdName(name);

    /// <summary>The simulator name a managed iOS profile owns — <see cref="IosProvisionSpec.SimName"/> once stored, else a first-save
    /// derivation.</summary>
    public static string SimName(Profile? stored, string name)
        => (stored as DeviceProfile)?.Provision is IosProvisionSpec { SimName: { Length: > 0 } simName } ? simName
            : ProfileNaming.DeriveSimName(name);

    /// <summary>Self-managed Android device profile — an emulator is just how a profile provisions itself.</summary>
    public static ProfileBuildResult AndroidEmulator(DeviceIdentity identity, string systemImage, string deviceDefinition,
        bool headless, string lifecyclePreset, PhaseTimeouts? timeouts, IEnumerable<Profile> profiles)
    {
        // A stored AVD name wins over the current profile name, so renaming a profile never
        // orphans its emulator.
        string avdName = AvdName(identity.Stored, identity.Name);
        // The name is compared ignoring case against every other profile, so "Pixel" and "pixel"
        // count as the same emulator.
        if (Claimed<AndroidProvisionSpec>(profiles, identity.Id, s => s.AvdName, avdName))
            return ProfileBuildResult.Fail($"An emulator named '{avdName}' already exists. Choose a different profile name.");
        AndroidProvisionSpec? existing = identity.StoredDevice?.Provision as AndroidProvisionSpec;
        Lifecycle lifecycle = ProfileEditorLifecycle.FromPreset(lifecyclePreset, existing?.Lifecycle);
        // Lifecycle, timeouts and headless always take the form values; every other stored field
        // is kept by the with-copy.
        var provision = (existing ?? new AndroidProvisionSpec(lifecycle)) with { Lifecycle = lifecycle, TimeoutMs = timeouts, Headless = headless };
        // AVD name, image and device definition are only written for a fresh profile or one that already carries an image.
        if (existing is null || existing.SystemImage is not null)
            provision = provision with { AvdName = avdName, SystemImage = Blank(systemImage) ?? AndroidEmulatorProvisioner.DefaultSystemImage, DeviceDefinition = Blank(deviceDefinition) ?? "pixel_9" };
        return ProfileBuildResult.Ok(Device(identity, "android", PhoneIcon) with
        {
            Client = new AndroidClientSpec("") { ConnectTimeoutMs = identity.ConnectTimeoutMs },
            Provision = provision,
        });
    }

    /// <summary>Self-managed iOS device profile — a simulator is how an iOS profile provisions itself. macOS only: Simulator.app and
    /// simctl belong to Xcode.</summary>
    public static ProfileBuildResult IosSimulator(DeviceIdentity identity, string deviceType, string runtime,
        bool headless, string lifecyclePreset, PhaseTimeouts? timeouts, IEnumerable<Profile> profiles)
    {
        // Checked first, so off macOS no name clash or other error is ever reported.
        if (!OperatingSystem.IsMacOS())
            return ProfileBuildResult.Fail("iOS simulators can only be provisioned on macOS. Add this profile on a Mac.");
        string simName = SimName(identity.Stored, identity.Name);
        if (Claimed<IosProvisionSpec>(profiles, identity.Id, s => s.SimName, simName))
            return ProfileBuildResult.Fail($"A simulator named '{simName}' already exists. Choose a different profile name.");
        IosProvisionSpec? existing = identity.StoredDevice?.Provision as IosProvisionSpec;
        Lifecycle lifecycle = ProfileEditorLifecycle.FromPreset(lifecyclePreset, existing?.Lifecycle);
        var provision = (existing ?? new IosProvisionSpec(lifecycle)) with { Lifecycle = lifecycle, TimeoutMs = timeouts, Headless = headless };
        // The simulator name, device type and runtime are only written for a fresh profile or one that already carries a device type.
        if (existing is null || existing.DeviceType is not null)
            provision = provision with { SimName = simName, DeviceType = Blank(deviceType) ?? "iPhone 15", Runtime = Blank(runtime) };
        return ProfileBuildResult.Ok(Device(identity, "ios", PhoneIcon) with
        {
            Client = new IosClientSpec("", Managed: true, Host: "localhost", Port: IosClientSpec.DefaultCompanionPort) { ConnectTimeoutMs = identity.ConnectTimeoutMs },
            Provision = provision,
        });
    }

    public static ProfileBuildResult IosConnection(DeviceIdentity identity, string host, int port, string udid)
    {
        // Managed is inherited only from the stored client; this form can never turn it on.
        bool managed = identity.StoredDevice?.Client is IosClientSpec { Managed: true };
        string trimmedHost = host?.Trim() ?? "";
        // Managed mode means "discover or start it": host and port are not a fixed target, so they are not validated either.
        if (!managed)
        {
            if (trimmedHost.Length == 0) return ProfileBuildResult.Fail("Host is required — the Mac running the idb_companion.");
            if (port is < MinPort or > MaxPort) return ProfileBuildResult.Fail(PortError);
        }
        return ProfileBuildResult.Ok(Device(identity, "ios", PhoneIcon) with
        {
            Client = new IosClientSpec(Udid: udid?.Trim() ?? "", Managed: managed, Host: trimmedHost.Length > 0 ? trimmedHost : "localhost",
                Port: port) { ConnectTimeoutMs = identity.ConnectTimeoutMs },
        });
    }

    /// <summary>A saved Companion device profile, validated through the spec's own <c>Validate</c> so the wizard cannot persist a
    /// spec the platform/driver/client compatibility validator would later reject.</summary>
    public static ProfileBuildResult Companion(DeviceIdentity identity, CompanionClientSpec spec)
    {
        IReadOnlyList<string> errors = spec.Validate();
        // Only the first validation error is shown, so the tester fixes one problem per save.
        return errors is { Count: > 0 } ? ProfileBuildResult.Fail(errors[0]) : ProfileBuildResult.Ok(Device(identity, "companion", "monitor-smartphone") with { Client = spec });
    }

    /// <summary>Virtual Machine profile: localhost agent-os client bound to an IDP-managed VM.</summary>
    public static ProfileBuildResult RemoteVm(DeviceIdentity identity, IdpProvisionSpec provision) =>
        ProfileBuildResult.Ok(Device(identity, "agent-os", "server") with
        {
            Client = (identity.StoredDevice?.Client as AgentOSClientSpec ?? new AgentOSClientSpec("", ServicePort)) with { ConnectTimeoutMs = identity.ConnectTimeoutMs },
            Driver = identity.StoredDevice?.Driver,   // preserves replay spec loaded by provider
            Provision = provision,
        });

    public static ProfileBuildResult Environment(DeviceIdentity identity, IEnumerable<string> members, Func<string, Profile?> find)
    {
        var environment = new EnvironmentProfile
        {
            Kind = "environment",
            Id = identity.Id,
            Name = identity.Name,
            Description = Blank(identity.Description),
            DevicePrompt = Blank(identity.DevicePrompt),
            Icon = identity.Stored?.Icon ?? "layers",
            Members = [.. members],
        };
        // First pass keeps the prompt; the second only runs on failure and tells whether dropping
        // the prompt alone would make it valid.
        IReadOnlyList<string> errors = environment.Validate(find);
        // A stale prompt can neither be edited (the area is hidden) nor cleared, so on the one save that can make it dangle — a member
        // swap — it is discarded instead of blocking the swap with an error the tester has no control to fix.
        if (errors.Count > 0)
        {
            errors = environment.Validate(find, discardStalePrompt: true);
            // If errors remain even without the prompt, the prompt is kept and the second pass's
            // errors are joined and shown.
            if (errors.Count == 0) environment = environment with { DevicePrompt = null };
        }
        return errors.Count > 0 ? ProfileBuildResult.Fail(string.Join(" ", errors)) : ProfileBuildResult.Ok(environment);
    }

    /// <summary>
    /// A stored icon survives every save; the kind's default icon applies only to new profiles.
    /// </summary>
    private static DeviceProfile Device(DeviceIdentity identity, string kind, string icon) => new()
    {
        Kind = kind,
        Id = identity.Id,
        Name = identity.Name,
        Description = Blank(identity.Description),
        DevicePrompt = Blank(identity.DevicePrompt),
        Icon = identity.Stored?.Icon ?? icon,
    };

    /// <summary>Saving with empty display fields must create the Display section (id 1 keeps today's :99), not null it out.</summary>
    private static DisplayConfig? Display(DisplayConfig? stored, int displayId) =>
        new()
        {
            Id = stored is { Id: null, Resolution: not null } && displayId == DefaultDisplayId ? null : displayId,
            Resolution = stored?.Resolution,
        };

    /// <summary>Create-only facets are how two devices silently share one simulated device, so a save with an occupied name must be
    /// refused rather than have <c>realize</c> quietly adopt a neighbour. The device's own stored profile is excluded so editing its
    /// other facets keeps working.</summary>
    private static bool Claimed<TSpec>(IEnumerable<Profile> profiles, string id, Func<TSpec, string?> handleOf, string handle)
        where TSpec : ProvisionSpec
        => profiles.Any(p => p.Id != id && p is DeviceProfile { Provision: TSpec spec } && string.Equals(handleOf(spec), handle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whitespace-only input becomes null so optional fields are omitted instead of saved as
    /// blanks.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
