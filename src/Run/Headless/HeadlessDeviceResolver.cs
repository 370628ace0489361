using System.ComponentModel.DataAnnotations;
using BridaVan.Devices.Declarations;
using BridaVan.Devices.Declarations.Specs;
using BridaVan.Devices.Profiles;
using BridaVan.Devices.Services;

namespace BridaVan.Run.Headless;

/// <summary>
/// Chooses which profile this run acts on. <c>run.acts-on.devices</c> is a list, and a
/// collision around it is runtime behaviour, not a parser fault: the plan's list is
/// the healthiest signal there is, so it narrows the choice when <c>--device</c> is
/// absent, and the picker only runs when more than one profile still fits.
/// </summary>
internal static class HeadlessDeviceResolver {
    /// <summary>
    /// Every ad-hoc profile carries this one id, whatever its surface, so IsAdHoc recognises any of
    /// them and none can be mistaken for an entry read from devices.json.
    /// </summary>
    private const string AdHocId = "cli-ad-hoc";

    /// <summary>
    /// A result holds either a device or an exit code. Project is the full profile list the drivers
    /// are built from, and a stop leaves it empty.
    /// </summary>
    public readonly record struct Choice(
        Profile? Device,
        IReadOnlyList<Profile> Project,
        /// <summary>Set when the run must stop here; <see cref="Device"/> is then null.</summary>
        int? ExitCode) {
        public static Choice Stop(int exitCode) => new(null, [], exitCode);
    }

    public static async Task<Choice> ResolveAsync(
        RunArgs options,
        IReadOnlyList<string> planDevices,
        CliConsole console,
        TextReader? input,
        CancellationToken cancellationToken) {
        // A named surface skips devices.json entirely, so a run can go ahead in a project that has
        // no such file.
        string? surface = options.Surface;
        if (surface is not null) {
            DeviceProfile adHoc = AdHoc(surface);
            return new Choice(adHoc, [adHoc], null);
        }

        // A null list means the file exists but could not be read. A file that is absent gives an
        // empty list, and the run carries on to the checks that report it.
        List<Profile>? profiles = Load(options.ProjectRoot, console);
        if (profiles is null) {
            return Choice.Stop(3);
        }

        // The out parameter exists because an empty candidate list alone is not a stop. An
        // ambiguous pick still returns candidates and no exit code.
        List<Profile> candidates = Candidates(options, planDevices, profiles, console, out int? stop);
        if (stop is not null) {
            return Choice.Stop(stop.Value);
        }

        (Profile? picked, int? exitCode) = candidates.Count == 1
            ? (candidates[0], (int?)null)
            : await AskAsync(candidates, options, console, input, cancellationToken).ConfigureAwait(false);
        // When exactly one candidate remains, exitCode stays null and picked is always set, so the
        // null-forgiving uses below hold.
        if (exitCode is not null) {
            return Choice.Stop(exitCode.Value);
        }

        // Every candidate comes from devices.json, so a colliding id can still come out
        // of it. Refuse here rather than let the engine refuse a fifth of the way in.
        if (DuplicateIdOf(picked!, profiles, options.ProjectRoot, console)) {
            return Choice.Stop(3);
        }

        // The plan was compiled against the environment, and a profile spec can ask for
        // a variable the environment does not carry (`${widget:vw-port}`). Fill that
        // from the file's own variables before it reaches the drivers, which refuse an
        // unmaterialized `${widget:*}`.
        Profile? device = HeadlessProfileVariables.Fill(picked!, profiles, console);
        if (device is null) {
            return Choice.Stop(3);
        }

        List<Profile> project = [];
        // Only the picked profile keeps its filled variables. Every other profile just gets
        // environment substitution, so one profile's variables never leak into the rest.
        project.AddRange(profiles.Select(p => p.Id == device.Id ? device : HeadlessProfileVariables.WithEnvironment(p)));
        return new Choice(device, project, null);
    }

    /// <summary>
    /// Any surface besides web, android and ios, including one that is misspelled, falls back to
    /// the agent-os profile for this computer.
    /// </summary>
    private static DeviceProfile AdHoc(string surface) => surface switch {
        "web" => AdHocProfile("web-browser", "Web browser",
            new WebClientSpec("chromium", false, "${run.agent-workspace}/downloads")),
        "android" => AdHocProfile("android", "Android device", new AndroidClientSpec(string.Empty)),
        "ios" => AdHocProfile("ios", "iOS simulator",
            new IosClientSpec(string.Empty, false, "localhost", IosClientSpec.DefaultCompanionPort)),
        _ => AdHocProfile("agent-os", "This computer",
            new AgentOSClientSpec("localhost", AgentOSClientSpec.DefaultControllerPort, false)),
    };

    public static bool IsAdHoc(Profile device) => device.Id == AdHocId;

    private static DeviceProfile AdHocProfile(string kind, string name, ClientSpec client) =>
        new() { Kind = kind, Id = AdHocId, Name = name, Client = client };

    // ---- devices.json ----

    private static List<Profile>? Load(string projectRoot, CliConsole console) {
        string path = DevicesFile.PathIn(projectRoot);
        if (!File.Exists(path)) {
            // A missing file counts as zero profiles rather than an error. The candidate and
            // lookup messages then explain what to do next.
            return [];
        }

        try {
            return new DevicesFile().Read(path).ToList();
        } catch (Exception exception) when (exception is InvalidDataException
            or System.Text.Json.JsonException or IOException or UnauthorizedAccessException) {
            console.Error("Cannot read devices.json: " + exception.Message);
            return null;
        }
    }

    // ---- candidates ----

    private static List<Profile> Candidates(RunArgs options, IReadOnlyList<string> planDevices,
        List<Profile> profiles, CliConsole console, out int? exitCode) {
        exitCode = null;

        // An explicit --device wins over the plan's list, and it yields at most one candidate, so
        // the picker never runs for it.
        if (options.Device is { } requested) {
            Profile? device = Find(requested, profiles, console);
            exitCode = device is null ? 3 : null;
            return device is null ? [] : [device];
        }

        // When the plan names devices, the top-level filter below does not apply, so a plan may
        // target an environment member directly.
        if (planDevices.Count > 0) {
            List<Profile> fromPlan = FromPlan(planDevices, profiles, console);
            if (fromPlan.Count == 0) {
                console.Error($"None of the plan's devices ({string.Join(", ", planDevices)}) is in devices.json.");
                exitCode = 3;
            }

            return fromPlan;
        }

        // The exit code is set, but the method falls through. The top-level check then returns the
        // empty list, so the caller still stops.
        if (profiles.Count == 0) {
            console.Error("No device profile in devices.json. Add one in BridaVan Desktop, or run on an ad-hoc device with --surface agent-os|web|android|ios.");
            exitCode = 3;
        }

        // One profile never needs the picker. Several top-level ones still might answer
        // with a single option, and that is the sane outcome of `run.acts-on.devices`.
        if (TopLevel(profiles) is [var only]) {
            return [only];
        }

        // Several top-level profiles return only those, never environment members, so the picker
        // offers each of them.
        return TopLevel(profiles)!;
    }

    private static bool DuplicateIdOf(Profile picked, List<Profile> profiles, string projectRoot,
        CliConsole console) {
        // The devices of the environment that will be switched on must be pairwise
        // distinct. The picked profile's own id is one of them, so a clash between the
        // two shows up without comparing a device to itself.
        HashSet<string> ids = picked is EnvironmentProfile environment
            ? environment.Members.Append(picked.Id).ToHashSet(StringComparer.Ordinal)
            : [picked.Id];

        DuplicateProfileIdError? clash = new DeviceList(profiles).Check()
            .OfType<DuplicateProfileIdError>()
            .FirstOrDefault(e => ids.Contains(e.ProfileId));
        if (clash is null) {
            return false;
        }

        console.Error($"{clash.ErrorMessage} Give each profile its own id in {DevicesFile.PathIn(projectRoot)}.");
        return true;
    }

    private static List<Profile>? TopLevel(List<Profile> profiles) {
        // A profile that is a member of an environment is driven through that
        // environment, never as its own run device.
        HashSet<string> members = profiles.OfType<EnvironmentProfile>()
            .SelectMany(e => e.Members).ToHashSet(StringComparer.Ordinal);
        return profiles.FindAll(p => !members.Contains(p.Id));
    }

    private static Profile? Find(string requested, List<Profile> profiles, CliConsole console) {
        // An id match always beats a name match, even when another profile's name equals the
        // requested id.
        if (profiles.Find(p => p.Id == requested) is { } byId) {
            return byId;
        }

        // A name is an easy mistype, so it is tried only after the id fails, and only
        // when it names exactly one profile.
        List<Profile> byName = profiles.Where(p => p.Name == requested).ToList();
        if (byName.Count == 1) {
            return byName[0];
        }

        console.Error(NotFound(requested, byName, profiles));
        return null;
    }

    private static string NotFound(string requested, List<Profile> byName, List<Profile> profiles) {
        // A name shared by several profiles is reported as ambiguous, never as not found, and the
        // message lists their ids to pass to --device.
        if (byName.Count > 1) {
            return $"{byName.Count} device profiles are named '{requested}' ({Ids(byName)}). Pick one by id with --device.";
        }

        return profiles.Count == 0
            ? $"No device profile '{requested}': devices.json has no profiles."
            : $"No device profile '{requested}' in devices.json. Profiles: {Ids(profiles)}.";
    }

    private static List<Profile> FromPlan(IReadOnlyList<string> planDevices, List<Profile> profiles, CliConsole console) {
        List<Profile> resolved = [];
        // Plan order is kept and missing ids are only noted. The caller stops only when none of
        // them resolve.
        foreach (string id in planDevices) {
            if (profiles.Find(p => p.Id == id) is { } profile) {
                resolved.Add(profile);
            } else {
                console.Error($"Note: the plan's device '{id}' is not in devices.json — skipped.");
            }
        }

        return resolved;
    }

    // ---- the question — the shared picker, clocked by the run's own mode ----

    /// <summary>
    /// Asks on the console only in agent mode with an input to read from; otherwise
    /// names the candidates and stops the run.
    /// </summary>
    private static async Task<(Profile? picked, int? exitCode)> AskAsync(List<Profile> candidates, RunArgs options,
        CliConsole console, TextReader? input, CancellationToken cancellationToken) {
        // Outside agent mode, or with no input to read from, the run never blocks on a prompt. It
        // stops with exit code 3 and lists the choices.
        if (options.Global.Mode != CliMode.Interactive || input is null) {
            console.Error($"{candidates.Count} devices fit this run: {Ids(candidates)}. Pick one with --device.");
            return (null, 3);
        }

        (Profile picked, CliPrompt.Answer answer, string typed) = await CliPrompt.PickAsync(
            new CliPrompt.Choices<Profile>(candidates, "Pick the device for this run:", "Device",
                p => p.Name + " (" + p.Id + ")", p => p.Id),
            console, input, cancellationToken).ConfigureAwait(false);

        switch (answer) {
            case CliPrompt.Answer.Picked:
                return (picked, null);
            case CliPrompt.Answer.Canceled:
                console.Error("Run canceled.");
                // 130 separates a user cancel from a bad answer (2) and from a configuration
                // problem (3).
                return (null, 130);
            default:
                console.Error("'" + typed + "' is not one of the devices. Pick one with --device.");
                return (null, 2);
        }
    }

    private static string Ids(IEnumerable<Profile> profiles) => string.Join(", ", profiles.Select(p => p.Id));
}
