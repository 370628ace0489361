using System.Text.RegularExpressions;

namespace BridaVan.Devices.Materialization.AndroidEmulator;

public sealed partial class AndroidEmulatorProvisioner
{
    /// <summary>One line of the emulator's own output, parsed the way it writes itself:
    /// <c>LEVEL | text</c> for levelled lines, unlevelled lines kept whole.</summary>
    private sealed record EmulatorLogLine(string? Level, string Text, string Raw)
    {
        /// <summary>
        /// The levels the emulator's printer writes, e.g. <c>VERBOSE | Using keystrokes…</c>,
        /// <c>INFO | Graphics backend: apple-gfxstream</c>, <c>ERROR | Fatal error: …</c>.
        /// The prefix is matched case-sensitively.
        /// </summary>
        private static readonly Regex Levelled = new(
            @"^(?<level>VERBOSE|DEBUG|INFO|WARNING|ERROR|FATAL)\s*\|\s*(?<text>.*)$",
            RegexOptions.None,
            TimeSpan.FromSeconds(1));

        /// <summary>
        /// These must match the level names in the Levelled pattern exactly. Matching is ordinal
        /// and case-sensitive.
        /// </summary>
        private const string LevelWarning = "WARNING";
        private const string LevelError = "ERROR";
        private const string LevelFatal = "FATAL";

        public static EmulatorLogLine Parse(string line)
        {
            var match = Levelled.Match(line);

            // An unlevelled line keeps Level null. Its Text and Raw are both the whole trimmed
            // line.
            return match?.Success != true
                   ? new EmulatorLogLine(null, line, line)
                   : new EmulatorLogLine(match.Groups["level"].Value, match.Groups["text"].Value, line);
        }

        /// <summary>The problem lines (warning, error, fatal) plus unlevelled lines that don't start
        /// with <c>#</c>; everything else is chatter left out of a crash report.</summary>
        public bool ShowsInCrash => Level is LevelWarning or LevelError or LevelFatal ||
                                    Level is null && !Text.StartsWith('#');
    }
}
