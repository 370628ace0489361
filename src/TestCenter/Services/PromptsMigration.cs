using BridaVan.Prompts;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// Pre-v7 projects keep `prompts/` as the agent's instruction set. Content files are copied into the
/// folder the project already has; runtime prompts are NOT auto-fixed (they are overwritten anyway, and a
/// wrong restructure is worse than a loud one). Idempotent: never overwrites an existing target.
/// </summary>
public static class PromptsMigration
{
    public const string LegacyDirName = "prompts";

    /// <summary>
    /// Presence of any one of these marks the folder as worth migrating; other files in `prompts/`
    /// do not count.
    /// </summary>
    static readonly string[] LegacyFileNames =
    [
        "system_capabilities.md",
        "device_information.md",
        "ui_information.md",
        "report_format.md"
    ];

    /// <summary>True only when the legacy folder has content to migrate — no silent no-op for bare templates.</summary>
    public static bool IsCandidate(string projectRoot)
    {
        var dir = Path.Combine(projectRoot, LegacyDirName);
        return Directory.Exists(dir) && LegacyFileNames.Any(name => File.Exists(Path.Combine(dir, name)));
    }

    /// <summary>
    /// Lines the user added to `system_capabilities.md` beyond the current default — kept verbatim so the
    /// caller can move them to rules.md instead of losing them. Line-set difference against the shipped
    /// default: paragraphs containing any unknown line are kept whole, fully-known paragraphs are dropped.
    /// </summary>
    public static string CapabilitiesAdditions(string projectRoot)
    {
        var path = Path.Combine(projectRoot, LegacyDirName, "system_capabilities.md");
        if (!File.Exists(path)) return "";
        var user = File.ReadAllText(path).Trim();
        // Empty arguments are enough here: only the SystemCapabilities text of the default is
        // compared, and the comparison below is against its trimmed form as the user text is
        // trimmed too.
        var def = DefaultPrompts.CreateTestAgentPrompt("", "", "", "").SystemCapabilities!;
        if (user == def) return "";

        // Trailing whitespace is ignored on both sides so a line re-saved with stray spaces still
        // counts as known.
        var known = def.Split('\n').Select(l => l.TrimEnd()).ToHashSet(StringComparer.Ordinal);
        var kept = new List<string>();
        var paragraph = new List<string>();
        foreach (var raw in user.Split('\n'))
        {
            var l = raw.TrimEnd();
            // A known line or a blank line closes the current paragraph; e.g. "A\nX\n\nB" with
            // only A known keeps "X" and "B" as two separate blocks.
            if (known.Contains(l) || l.Length == 0)
            {
                if (paragraph.Count > 0) { kept.Add(string.Join("\n", paragraph)); paragraph.Clear(); }
            }
            else paragraph.Add(l);
        }
        if (paragraph.Count > 0) kept.Add(string.Join("\n", paragraph));
        return string.Join("\n\n", kept);
    }

    /// <summary>
    /// True when the user wrote descriptive text into device_information.md beyond the legacy default
    /// scaffold — merging it into devices.md would create a section whose contradictions (e.g. "runs on
    /// Windows" vs an Android serial) confuse the agent. The caller keeps it as a reference file instead.
    /// </summary>
    public static bool HasCustomDeviceInformation(string projectRoot)
    {
        var path = Path.Combine(projectRoot, LegacyDirName, "device_information.md");
        if (!File.Exists(path)) return false;
        var content = File.ReadAllText(path);

        // The automatically maintained device block is not user text.
        const string endMarker = "<!-- bridavan:devices:end -->";
        // The begin marker is matched without its closing "-->" so attributes after it still
        // match; the block is removed only when the end marker follows the begin.
        var begin = content.IndexOf("<!-- bridavan:devices:begin", StringComparison.Ordinal);
        var end = content.IndexOf(endMarker, StringComparison.Ordinal);
        if (begin >= 0 && end > begin)
            content = content.Substring(0, begin) + content.Substring(end + endMarker.Length);

        // Only the exact scaffold sentences are removed; a reworded line counts as user text.
        foreach (var scaffold in new[]
        {
            "# Device Information",
            "Describe the device(s) the agent operates on. The section below is",
            "maintained automatically from the Devices page."
        })
            content = content.Replace(scaffold, "");
        return !string.IsNullOrWhiteSpace(content);
    }

    /// <param name="moveCapabilityAdditions">
    /// Append the user's `system_capabilities.md` rules to rules.md before the folder goes away. Only safe
    /// when the caller has moved system_capabilities.md out — it gets re-seeded with a newer default, which
    /// would duplicate them into rules.md on the next save.
    /// </param>
    public static Result Migrate(string projectRoot, string testsPath, bool moveCapabilityAdditions = false)
    {
        var legacyDir = Path.Combine(projectRoot, LegacyDirName);
        var migrated = new List<Move>();
        var skipped = new List<Move>();
        var created = new List<string>();

        // Content files first, so a later runtime-prompt seed can never shadow a migrated target.
        CopyIfMissing(Path.Combine(legacyDir, "ui_information.md"), Path.Combine(projectRoot, testsPath, "ui.md"), projectRoot, migrated, skipped);
        // Both copies skip an existing target, so running the migration again never overwrites
        // what the user already has.
        CopyIfMissing(Path.Combine(legacyDir, "report_format.md"), Path.Combine(projectRoot, "utils", "format.md"), projectRoot, migrated, skipped);

        if (moveCapabilityAdditions)
        {
            var additions = CapabilitiesAdditions(projectRoot);
            if (!string.IsNullOrEmpty(additions))
            {
                // Order: extracted bits before the seed stub, so the stub never lands in an existing rules.md.
                var rulesPath = Path.Combine(projectRoot, testsPath, "rules.md");
                Directory.CreateDirectory(Path.GetDirectoryName(rulesPath)!);
                var block = "## Rules moved from system_capabilities.md\n\n" + additions + "\n";
                // Appending on every run with additions means a second call with the same legacy
                // file would add the block twice; the folder move below normally prevents a second
                // call.
                if (File.Exists(rulesPath)) File.AppendAllText(rulesPath, "\n\n" + block);
                else File.WriteAllText(rulesPath, block);
                migrated.Add(new Move("prompts/system_capabilities.md (your additions)", Rel(projectRoot, rulesPath)));
            }
        }

        // Seeding runs after the rules append, so an existing rules.md stays untouched and a new
        // one gets the extracted rules rather than an empty stub.
        SeedEmpty(Path.Combine(projectRoot, testsPath, "ui.md"), projectRoot, created);
        SeedEmpty(Path.Combine(projectRoot, testsPath, "rules.md"), projectRoot, created);

        // Atomic fold-in: post-migration `load_prompt("ui")` cannot reach a half-applied state. The
        // folder is kept as prompts_legacy so CLI users can verify; the app's integrity watcher only
        // watches the relative path `prompts`, so the idle project isn't flagged as modified.
        var legacyFolder = Path.Combine(projectRoot, "prompts_legacy");
        // Numbering starts at 2, giving prompts_legacy, prompts_legacy_2, prompts_legacy_3 so
        // earlier archives are never replaced.
        for (var n = 2; Directory.Exists(legacyFolder); n++) legacyFolder = Path.Combine(projectRoot, $"prompts_legacy_{n}");
        // Throws if `prompts` is missing, so callers are expected to check IsCandidate first;
        // files copied before this point stay in place on failure.
        Directory.Move(legacyDir, legacyFolder);

        return new Result(migrated, skipped, created, Path.GetFileName(legacyFolder));
    }

    /// <summary>rules.md / ui.md are part of the v7 project skeleton everywhere else; guarantee their existence post-migration.</summary>
    static void SeedEmpty(string path, string projectRoot, List<string> created)
    {
        if (File.Exists(path)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "");
        created.Add(Rel(projectRoot, path));
    }

    /// <summary>
    /// Records a skip instead of a copy when the target exists; a missing source is neither
    /// migrated nor skipped.
    /// </summary>
    static void CopyIfMissing(string from, string to, string projectRoot, List<Move> migrated, List<Move> skipped)
    {
        if (!File.Exists(from)) return;
        var move = new Move(Rel(projectRoot, from), Rel(projectRoot, to));
        if (File.Exists(to)) skipped.Add(move);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(from, to);
            migrated.Add(move);
        }
    }

    /// <summary>Display path relative to the project root.</summary>
    static string Rel(string projectRoot, string path) =>
        Path.GetRelativePath(projectRoot, path).Replace('\\', '/');

    public sealed record Move(string From, string To);
    public sealed record Result(IReadOnlyList<Move> Migrated, IReadOnlyList<Move> Skipped, IReadOnlyList<string> Created, string LegacyFolder);
}
