using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Declarations.Run
{
    /// <summary>
    /// Turns a device or environment profile into the text a person reads and an agent is given:
    /// the type, the logins, the facts found on the real device, the
    /// <see cref="PlatformKnowledge"/> that applies and the operator's notes.
    /// Found facts precede the notes, so a conflicting note comes last and takes precedence.
    /// </summary>
    public static class DeviceInformationRenderer
    {
        static readonly IReadOnlyDictionary<string, DeviceFacts> NoFacts =
            new Dictionary<string, DeviceFacts>();

        /// <summary>How a desktop member is called in a composed environment's information.</summary>
        const string DesktopMemberLabel = "Desktop";

        /// <summary>How a desktop member is called when the environment is a pool of several computers.</summary>
        const string ComputerMemberLabel = "Computer";

        const string AndroidMemberLabel = "Android";
        const string IosMemberLabel = "iOS";
        const string WebMemberLabel = "Browser";

        /// <summary>Indents a member's continuation lines inside its bullet.</summary>
        const string MemberContinuationIndent = "  ";

        internal const string KnowledgeHeading = "#### Platform knowledge";
        internal const string DeviceNotesHeading = "#### Operator notes on this device";
        internal const string EnvironmentNotesHeading = "#### Operator notes on this environment";

        /// <summary>
        /// Placed under a notes heading: says who wrote the notes and that they take precedence.
        /// </summary>
        internal const string OperatorNotesPreamble =
            "The operator of this project wrote these notes. They add to the information above; " +
            "where they conflict, the notes take precedence.";

        const char LineBreak = '\n';

        /// <summary>
        /// Renders a device or environment profile.
        /// <para>
        /// The type, the logins and the notes are rendered from the profile alone. Facts are
        /// added only for the devices found in <paramref name="facts"/>; without them the
        /// information says what the profile gives.
        /// </para>
        /// <para>
        /// For an environment every member is listed, and the prompt of each member follows the
        /// environment's own notes.
        /// </para>
        /// <para>
        /// Logins are given as NAMES of secrets and never as values.
        /// </para>
        /// </summary>
        public static string Render(
            Profile profile,
            IReadOnlyList<DeviceProfile>? members = null,
            IReadOnlyList<string>? logins = null,
            IReadOnlyDictionary<string, DeviceFacts>? facts = null
        )
        {
            var sb = new StringBuilder();
            Line(sb, "### " + profile.Name);
            // Substituting an empty map lets every later lookup run without a null check; no facts
            // means only what the profile itself gives is rendered.
            facts ??= NoFacts;

            switch (profile)
            {
                case EnvironmentProfile:
                    RenderEnvironment(sb, profile, members ?? [], logins ?? [], facts);
                    break;
                case DeviceProfile device:
                    // A device with no entry in the facts gets null here, and each fact section
                    // then renders nothing for it.
                    RenderDevice(sb, device, logins ?? [], facts.GetValueOrDefault(device.Id));
                    break;
                default:
                    throw new NotSupportedException(
                        $"A {profile.GetType().Name} has no device information."
                    );
            }

            // Every Line ends with a break; trimming drops the last one so callers get no trailing
            // newline.
            return sb.ToString().TrimEnd();
        }

        static void RenderDevice(
            StringBuilder sb,
            DeviceProfile device,
            IReadOnlyList<string> logins,
            DeviceFacts? facts
        )
        {
            // Order matters: the type, then the logins, then the found facts and the knowledge,
            // and the notes last, so a note that conflicts with a fact is read after it and takes
            // precedence.
            AppendType(sb, device);
            AppendLogins(sb, logins);
            foreach (var (label, value) in FactLines(device, facts))
                Line(sb, $"- {label}: {value}");
            AppendKnowledge(sb, PlatformKnowledge.KeysFor(device, facts));
            AppendOperatorNotes(sb, DeviceNotesHeading, OperatorText(device), []);
        }

        static void RenderEnvironment(
            StringBuilder sb,
            Profile environment,
            IReadOnlyList<DeviceProfile> members,
            IReadOnlyList<string> logins,
            IReadOnlyDictionary<string, DeviceFacts> facts
        )
        {
            // Decided once and passed down, so the environment's type lines and each member's
            // label agree on "Computer" versus "Desktop".
            var pool = IsComputerPool(members);
            AppendEnvironment(sb, members);
            AppendMemberLogins(sb, members, logins);
            foreach (var member in members)
            {
                var found = FactLines(member, facts.GetValueOrDefault(member.Id))
                    .Select(f => $"{f.Label}: {f.Value}")
                    .ToList();
                // A member with nothing found yet gets no line.
                if (found.Count > 0)
                    Line(sb, $"- {MemberLabel(member, pool)} \"{member.Name}\": {string.Join("; ", found)}");
            }
            // Two members of the same platform would yield the same keys; Distinct keeps each
            // knowledge document once, in the order first seen.
            AppendKnowledge(
                sb,
                members.SelectMany(m => PlatformKnowledge.KeysFor(m, facts.GetValueOrDefault(m.Id)))
                    .Distinct()
            );
            // The environment's own notes come first and the member prompts after them, all under
            // one heading.
            AppendOperatorNotes(
                sb,
                EnvironmentNotesHeading,
                OperatorText(environment),
                MemberPrompts(members, pool)
            );
        }

        /// <summary>
        /// What has been FOUND about a device: for a desktop its system and its displays, for
        /// any other device the surface and the reported device class.
        /// </summary>
        static List<(string Label, string Value)> FactLines(
            DeviceProfile device,
            DeviceFacts? facts
        )
        {
            var lines = new List<(string Label, string Value)>();

            // A desktop reports its system and displays, never a touch surface or device class, so
            // it returns early.
            if (device.Client is AgentOSClientSpec)
            {
                // The system as one fact, then the displays the machine reported.
                if (SystemText(facts) is { } system)
                    lines.Add(("System", system));
                if (facts?.Displays is { Count: > 0 } displays)
                    lines.Add(("Displays", DisplaysText(displays)));
                return lines;
            }

            if (TouchDeviceText(facts) is { } surface)
                lines.Add(("Device", surface));
            // The class is said as the device reports it.
            if (facts?.DeviceClass is { } deviceClass)
                lines.Add(("Device class", DeviceClassText(deviceClass)));
            return lines;
        }

        /// <summary>
        /// The found system as ONE fact: the OS's name, else the OS found, followed by the
        /// architecture when it is known.
        /// </summary>
        static string? SystemText(DeviceFacts? facts)
        {
            // The OS's name is preferred; without it the enum value of the found OS is used, for
            // example "macOS (arm64)" or "MacOS" alone when no architecture is known.
            var os = facts?.OsName ?? facts?.Os?.ToString();
            if (os is null)
                return null;
            return facts?.Architecture is { } architecture
                ? $"{os} ({architecture})"
                : os;
        }

        /// <summary>Every display, by the id the machine knows it by.</summary>
        static string DisplaysText(IReadOnlyList<DisplayFact> displays) =>
            $"{displays.Count}: " + string.Join(", ", displays.Select(d =>
                d.Name is { Length: > 0 } name
                    ? $"display {d.Id} \"{name}\" {d.Width}×{d.Height}"
                    : $"display {d.Id} {d.Width}×{d.Height}"));

        /// <summary>
        /// The surface of a touch device: its model (or, without one, the simulator's name),
        /// its OS and its screen.
        /// </summary>
        static string? TouchDeviceText(DeviceFacts? facts)
        {
            var parts = new List<string>();
            if (facts?.Model is { } model)
                parts.Add(model);
            else if (facts?.SimulatorName is { } name)
                parts.Add($"a simulator named \"{name}\" (model not reported)");
            if (facts?.OsName is { } osName)
                parts.Add(osName);
            if (facts?.Screen is { } screen)
                parts.Add($"screen {screen}");
            // Returns null rather than an empty string, so the caller adds no "Device" line when
            // nothing was found.
            return parts.Count > 0 ? string.Join(", ", parts) : null;
        }

        /// <summary>
        /// Any class other than Tablet and Hmi, including one added later, is described as a phone.
        /// </summary>
        static string DeviceClassText(DeviceClass deviceClass) =>
            deviceClass switch
            {
                DeviceClass.Tablet => "tablet, as the device reports",
                DeviceClass.Hmi =>
                    "HMI (an embedded touch screen such as a car's head unit, not a phone), as the device reports",
                _ => "phone, as the device reports",
            };

        /// <summary>
        /// Appends <see cref="PlatformKnowledge"/> for <paramref name="keys"/>, in the order
        /// given. Nothing is appended when there are no keys.
        /// </summary>
        static void AppendKnowledge(StringBuilder sb, IEnumerable<string> keys)
        {
            // ToList reads every document now; Text throws for a key without an embedded resource,
            // so an unknown key fails the whole render.
            var knowledge = keys.Select(PlatformKnowledge.Text).ToList();
            if (knowledge.Count == 0)
                return;
            Line(sb, KnowledgeHeading);
            // A blank line separates documents; for example, two documents become "A\n\nB" under
            // the one heading.
            Line(sb, string.Join($"{LineBreak}{LineBreak}", knowledge));
        }

        /// <summary>
        /// Appends an operator-notes heading with <see cref="OperatorNotesPreamble"/> and the notes
        /// under it, omitting the whole section when both own and member notes are absent.
        /// </summary>
        static void AppendOperatorNotes(
            StringBuilder sb,
            string heading,
            string? own,
            IReadOnlyList<string> memberLines
        )
        {
            // The heading and preamble are written only when there is at least one note, so an
            // empty section never appears.
            if (own is null && memberLines.Count == 0)
                return;

            Line(sb, heading);
            Line(sb, OperatorNotesPreamble);
            if (own is not null)
                Line(sb, own);
            foreach (var line in memberLines)
                Line(sb, line);
        }

        /// <summary>
        /// Tells the agent which logins belong to which member.
        /// <para>
        /// Only the NAME travels, never the secret. A login belongs to the member whose id,
        /// followed by a dash, is the longest prefix of its name.
        /// </para>
        /// </summary>
        static void AppendMemberLogins(
            StringBuilder sb,
            IReadOnlyList<DeviceProfile> members,
            IReadOnlyList<string> logins
        )
        {
            // The longest matching id wins, so with members "pc" and "pc-2" the login "pc-2-admin"
            // goes to "pc-2", not "pc". A login that matches no member is left out.
            var own = (from login in logins
                       let device = members.Where(m =>
                               login.StartsWith(m.Id + "-", StringComparison.Ordinal)
                           )
                           .MaxBy(m => m.Id.Length)
                       where device is not null
                       select (login, device))
                .GroupBy(x => x.device.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key,
                    g => g.Select(x => x.login).ToList(),
                    StringComparer.Ordinal);

            // Iterating members rather than the dictionary keeps the login lines in member order.
            foreach (var member in members)
            {
                if (!own.TryGetValue(member.Id, out var names))
                    continue;
                Line(sb,
                    $"- Login on \"{member.Name}\": it signs in with the secrets {SecretNames(names)}. "
                    + "When it asks you to sign in or unlock, type them by name.");
            }
        }

        static string SecretNames(IEnumerable<string> logins) =>
            string.Join(" and ", logins.Select(l => $"`{l}`"));

        static void AppendLogins(StringBuilder sb, IReadOnlyList<string> logins)
        {
            // No logins means no line at all.
            if (logins.Count == 0)
                return;

            Line(
                sb,
                "- Login: this device signs in with the secrets "
                    + $"{SecretNames(logins)}. When it asks you to sign in or unlock, type them "
                    + "by name."
            );
        }

        static void Line(StringBuilder sb, string text) =>
            sb.Append(text).Append(LineBreak);

        /// <summary>
        /// The prompt of each member that has one, labeled with the member's name; its further
        /// lines are indented under the first. Members without a prompt add nothing.
        /// </summary>
        static List<string> MemberPrompts(IReadOnlyList<DeviceProfile> members, bool pool)
        {
            var prompts = new List<string>();
            foreach (var member in members)
            {
                if (string.IsNullOrWhiteSpace(member.DevicePrompt))
                    continue;

                // The prompt is trimmed first, so its first line is not blank; the remaining lines
                // keep their inner blanks but lose trailing spaces.
                var member_lines = member.DevicePrompt.Trim().Split(LineBreak);
                prompts.Add(
                    $"- {MemberLabel(member, pool)} \"{member.Name}\": {member_lines[0].TrimEnd()}"
                );
                prompts.AddRange(member_lines.Skip(1)
                    .Select(line => MemberContinuationIndent + line.TrimEnd()));
            }
            return prompts;
        }

        /// <summary>
        /// A client not listed here falls back to the profile's kind as the label.
        /// </summary>
        static string MemberLabel(DeviceProfile member, bool pool) =>
            member.Client switch
            {
                AgentOSClientSpec => pool ? ComputerMemberLabel : DesktopMemberLabel,
                AndroidClientSpec => AndroidMemberLabel,
                IosClientSpec => IosMemberLabel,
                WebClientSpec => WebMemberLabel,
                _ => member.Kind,
            };

        /// <summary>
        /// An environment of more than one member, all of them desktop machines, is a pool of
        /// COMPUTERS.
        /// </summary>
        static bool IsComputerPool(IReadOnlyList<DeviceProfile> members) =>
            members.Count > 1 && members.All(m => m.Client is AgentOSClientSpec);

        static string? OperatorText(Profile profile)
        {
            // The prompt wins over the description; a whitespace-only prompt counts as absent.
            var notes = !string.IsNullOrWhiteSpace(profile.DevicePrompt)
                ? profile.DevicePrompt
                : profile.Description;
            return string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        }

        static void AppendType(StringBuilder sb, DeviceProfile profile)
        {
            switch (profile.Client)
            {
                case AndroidClientSpec android:
                    AppendAndroid(sb, android);
                    break;
                case WebClientSpec web:
                    AppendWeb(sb, web);
                    break;
                case IosClientSpec ios:
                    AppendIos(sb, ios);
                    break;
                case CompanionClientSpec companion:
                    AppendCompanion(sb, companion);
                    break;
                case AgentOSClientSpec desktop:
                    AppendDesktop(sb, desktop, profile.Driver);
                    break;
                default:
                    Line(sb, "- Type: " + profile.Kind);
                    break;
            }
        }

        static void AppendAndroid(StringBuilder sb, AndroidClientSpec android) =>
            Line(sb, "- Type: Android device (adb serial `" + android.Serial + "`)");

        static void AppendWeb(StringBuilder sb, WebClientSpec web)
        {
            Line(sb, "- Type: Web browser (" + web.Browser + (web.Headless ? ", headless" : "") + ")");
            if (!string.IsNullOrWhiteSpace(web.StartUrl))
                Line(sb, "- Start URL: " + web.StartUrl);
            // The size the window is given at start.
            if (web.WindowSize is { } size)
                Line(sb, $"- Window size at start: {size.Width}×{size.Height} (the page fills the window)");
        }

        static void AppendEnvironment(StringBuilder sb, IReadOnlyList<DeviceProfile> members)
        {
            // A pool needs more than one member, all desktops; a single desktop or any mixed set
            // is described as a composed environment.
            if (IsComputerPool(members))
            {
                // A pool of computers is described differently from a composed environment.
                AppendComputers(sb, members);
                return;
            }

            Line(sb, "- Type: Environment (several devices driven in one run)");
            foreach (var member in members)
                Line(sb, $"  - {member.Name}: {member.Kind}");
            Line(
                sb,
                "- Address the device you mean explicitly in each step (\"on the phone…\", "
                + "\"in the browser…\", \"on the desktop…\")."
            );
        }

        static void AppendComputers(StringBuilder sb, IReadOnlyList<DeviceProfile> computers)
        {
            Line(sb, "- Type: Multi-computer (several desktop machines driven by one agent)");
            foreach (var member in computers)
            {
                // The cast holds because a pool only contains desktop members.
                var desktop = (AgentOSClientSpec)member.Client;
                var surface = member.Driver?.PromptSummary();
                var rendering = surface is null ? "" : ", " + surface;
                // The member's name doubles as the computer_id the switching tools take.
                Line(sb, $"  - Computer \"{member.Name}\" (computer_id: {member.Name}): AgentOS at {desktop.Host}:{desktop.Port}{rendering}");
            }
            Line(
                sb,
                $"- The session starts on \"{computers[0].Name}\". Use the list/switch target-computer "
                + "tools to move between machines; every action goes to the currently active computer."
            );
            Line(
                sb,
                "- Address the computer you mean by name in each step (\"on coordinator, …\")."
            );
        }

        static void AppendIos(StringBuilder sb, IosClientSpec ios)
        {
            // The udid is shown only when it is non-empty.
            var udid = ios.Udid.Length > 0 ? " (udid `" + ios.Udid + "`)" : "";
            Line(sb, ios.Managed
                ? "- Type: iOS simulator via managed idb_companion (udid `" + ios.Udid + "`)"
                : $"- Type: iOS simulator via idb_companion at {ios.Host}:{ios.Port}{udid}");
        }

        static void AppendCompanion(StringBuilder sb, CompanionClientSpec companion) =>
            Line(
                sb,
                "- Type: " + CompanionDeviceName(companion)
                + " driven through the BridaVan Remote Device Companion — NOT a native connection."
            );

        static string CompanionDeviceName(CompanionClientSpec companion)
        {
            var model = CompanionDeviceModels.Find(companion.Model);
            // A model found in the catalog is named only when it has a viewport, and then always
            // as iOS; otherwise the platform decides.
            if (model is { Viewport: not null })
                return $"{model.Name} (iOS)";
            return companion.Platform == CompanionPlatform.Android ? "Android phone" : "iPhone (iOS)";
        }

        static void AppendDesktop(StringBuilder sb, AgentOSClientSpec desktop, DriverSpec? driver)
        {
            var driverSummary = driver?.PromptSummary();
            var surface = driverSummary is null ? "" : ", " + driverSummary;
            Line(sb, $"- Type: Desktop via AgentOS at {desktop.Host}:{desktop.Port}{surface}");
            // A fixed display is also what keeps the multi-display knowledge out of this desktop's
            // keys.
            if (driver?.FixedDisplay is { } fixedDisplay)
                Line(
                    sb,
                    $"- The device profile fixes display {fixedDisplay}: act on it and do not "
                    + "switch to another display."
                );
        }
    }
}
