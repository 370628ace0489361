using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BridaVan.Devices.Declarations.Provisioning;
using BridaVan.Devices.Declarations.Specs;

namespace BridaVan.Devices.Declarations.Run
{
    /// <summary>
    /// The embedded catalog of platform knowledge: short documents an agent can act on,
    /// inserted under <see cref="DeviceInformationRenderer.KnowledgeHeading"/>.
    /// <para>
    /// The texts live as embedded markdown resources under <c>Knowledge/</c>, addressed by key.
    /// </para>
    /// </summary>
    public static partial class PlatformKnowledge
    {
        /// <summary>Everything that works on any desktop.</summary>
        public const string Desktop = "desktop";

        /// <summary>
        /// Working with more than one display. Joins a desktop's keys unless its display is
        /// fixed or exactly one display was reported.
        /// </summary>
        public const string DesktopDisplays = "desktop-displays";

        public const string MacOs = "macos";

        public const string Windows = "windows";
        public const string Linux = "linux";

        /// <summary>Android of every kind.</summary>
        public const string Android = "android";

        public const string AndroidAdb = "android-adb";

        /// <summary>
        /// An Android HMI. Joins the Android keys only for a device whose facts REPORT that class.
        /// </summary>
        public const string AndroidHmi = "android-hmi";

        public const string Ios = "ios";
        public const string IosSimulator = "ios-simulator";
        public const string Web = "web";
        public const string Companion = "companion";
        public const string CompanionIos = "companion-ios";
        public const string CompanionAndroid = "companion-android";

        /// <summary>
        /// Must match the assembly's default namespace plus the Knowledge folder, since embedded
        /// resource names are built from them; a mismatch makes every lookup fail.
        /// </summary>
        internal const string ResourcePrefix = "BridaVan.Devices.Declarations.Knowledge.";
        private const string ResourceExtension = ".md";

        /// <summary>Every key of the catalog.</summary>
        public static IReadOnlyList<string> Keys { get; } =
        [
            Desktop,
            DesktopDisplays,
            MacOs,
            Windows,
            Linux,
            Android,
            AndroidAdb,
            AndroidHmi,
            Ios,
            IosSimulator,
            Web,
            Companion,
            CompanionIos,
            CompanionAndroid,
        ];

        /// <summary>Android devices: every one carries <see cref="Android"/> and
        /// <see cref="AndroidAdb"/>; one whose facts report an HMI also
        /// <see cref="AndroidHmi"/>.</summary>
        private static string[] AndroidKeys(DeviceFacts? facts) =>
            facts is { DeviceClass: DeviceClass.Hmi }
                ? [Android, AndroidAdb, AndroidHmi]
                : [Android, AndroidAdb];

        /// <summary>
        /// A desktop's knowledge keys: <see cref="Desktop"/>, <see cref="DesktopDisplays"/> while
        /// the device did NOT fix its display and did not report exactly one display, then the
        /// key for the OS the device found, if any.
        /// </summary>
        private static List<string> DesktopKeys(DeviceFacts? facts, bool displayFixed)
        {
            var keys = new List<string> { Desktop };
            // Without facts the count compares as null, not 1, so the displays key is added; only
            // a reported single display or a fixed display leaves it out.
            if (!displayFixed && facts?.Displays.Count != 1)
                keys.Add(DesktopDisplays);
            // An OS that was not found, or one outside these three, adds no OS key.
            var osKey = facts?.Os switch
            {
                Platform.MacOS => MacOs,
                Platform.Windows => Windows,
                Platform.Linux => Linux,
                _ => null,
            };
            if (osKey is { } os)
                keys.Add(os);
            return keys;
        }

        /// <summary>
        /// The markdown of the platform knowledge for <paramref name="key"/>, trimmed and with
        /// line endings normalized for the prompt.
        /// </summary>
        public static string Text(string key)
        {
            // A missing resource throws with the key named, rather than rendering an empty
            // document.
            using var stream = typeof(PlatformKnowledge).Assembly.GetManifestResourceStream(
                ResourcePrefix + key + ResourceExtension
            )
                ?? throw new ArgumentException($"There is no platform knowledge '{key}'.", nameof(key));
            using var reader = new StreamReader(stream);
            // Line endings are normalized so that resources saved with CRLF render the same as
            // those saved with LF.
            return reader.ReadToEnd()
                .ReplaceLineEndings("\n")
                .Trim();
        }

        /// <summary>The keys the embedded resources actually provide, so a caller can check
        /// the resources and <see cref="Keys"/> have not drifted apart.</summary>
        public static IReadOnlyList<string> EmbeddedKeys()
        {
            // The slice strips prefix and extension, so
            // "BridaVan.Devices.Declarations.Knowledge.web.md" yields "web"; a resource outside
            // the prefix or not ending in ".md" is ignored.
            return
            [
                .. typeof(PlatformKnowledge).Assembly.GetManifestResourceNames()
                    .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal))
                    .Where(n => n.EndsWith(ResourceExtension, StringComparison.Ordinal))
                    .Select(n => n[ResourcePrefix.Length..^ResourceExtension.Length]),
            ];
        }
    }
}
