using System.Text.RegularExpressions;
using System.Linq;

namespace BridaVan.Devices.Declarations;

/// <summary>
/// Parses the <c>platforms:</c> tags used by the agent-operations website to tell "single platform" apart from
/// "cross platform" tests, and matches them against the profile the user is running.
///
/// The marker normally lives in a test's leading YAML frontmatter as a <c>platforms:</c> line; we accept any
/// <c>platform(s)</c> word and any leading <c>#</c> / <c>&lt;!-- … --&gt;</c> comment syntax so the test still renders
/// as a heading in the docs surface.
/// <list type="bullet">
///   <item>at least two distinct platform keywords on that line → cross-platform; 0 or 1 → single-platform.</item>
///   <item>a cross-platform test needs a cross-platform profile</item>
///   <item>a single-platform test only runs on a single-platform profile.</item>
/// </list>
/// </summary>
public static partial class PlatformRequirement
{
    /// <summary>
    /// Group 1 is lazy and stops before a newline or a "&lt;", so "&lt;!-- platforms: desktop,
    /// android --&gt;" captures "desktop, android" without the closing comment marker.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:<!--\s*|#\s*)?platforms?\s*:\s*([^\n<]+?)\s*(?:-->)?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex MarkerLine();

    /// <summary>
    /// Distinct, lower-cased platform keywords on the first <c>platform:</c> / <c>platforms:</c> line in the first
    /// 20 lines of <paramref name="content"/>, or an empty list if none is declared.
    /// </summary>
    public static IReadOnlyList<string> Parse(string content)
    {
        if (string.IsNullOrEmpty(content)) return [];
        // Only the first 20 lines are searched, so a marker further down is ignored; Multiline
        // lets ^ and $ match each line inside this head.
        var head = string.Join('\n', content.Split('\n').Take(20));
        // Match returns the first marker line only, so a later platforms line in the head is never
        // read.
        var m = MarkerLine().Match(head);
        if (!m.Success) return [];
        // Splits on , ; + / and drops blanks, then lower-cases and dedupes, so "Desktop +
        // desktop/Android" yields ["desktop", "android"].
        return
        [
            .. m.Groups[1].Value
                .Split([',', ';', '+', '/'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(p => p.ToLowerInvariant())
                .Distinct()
        ];
    }

    /// <summary>
    /// A single keyword counts as single-platform; duplicates are already removed, so "desktop,
    /// Desktop" is not cross-platform.
    /// </summary>
    public static bool IsCrossPlatform(string content) => Parse(content).Count >= 2;

    /// <summary>
    /// Returns a human-readable reason when <paramref name="testContent"/>'s declared platforms are incompatible
    /// with a profile of the requested shape, or <c>null</c> when they are compatible. A cross-platform test
    /// must run under a cross-platform profile; a single-platform test only under a single-platform
    /// profile.
    /// </summary>
    public static string? CheckCompatibility(string testContent, bool profileIsCrossPlatform)
    {
        // A null or empty test, or one without a marker, is treated as single-platform.
        var testIsCross = IsCrossPlatform(testContent);
        if (profileIsCrossPlatform && !testIsCross)
            return "This test is single-platform — cross-platform surfaces only run tests that declare their "
                 + "platforms. Add a line like \"platforms: desktop, android\" at the top of the test to mark it "
                 + "cross-platform, or pick a single-platform profile.";
        if (!profileIsCrossPlatform && testIsCross)
            return "This test spans multiple platforms (it declares a \"platforms:\" line) — pick a cross-platform "
                 + "profile to run it.";
        // Compatible only when the test and the profile are both cross-platform or both
        // single-platform.
        return null;
    }
}
