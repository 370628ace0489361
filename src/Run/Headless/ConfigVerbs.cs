using System.Text;
using System.Text.Json.Nodes;
using BridaVan.AppData.Settings;
using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Analytics;

namespace BridaVan.Run.Headless;

/// <summary>
/// <c>bridavan config</c>: lists, shows, sets and unsets settings, across every scope or in the one
/// given with <c>--scope</c>.
/// </summary>
internal sealed class ConfigVerbs(CliConfig config, CliConsole console, TextWriter output, CliConfigIo io)
{
    /// <summary>
    /// The stored path of the analytics consent; a grant to this key is confirmed before it is
    /// written.
    /// </summary>
    public const string ConsentKey = "analytics.consent";

    private const string Granted = "granted";

    /// <summary>
    /// Spaces after each column's widest cell, so no two columns touch.
    /// </summary>
    private const int ColumnGap = 2;
    /// <summary>
    /// Values wider than this are cut in the middle, so one long path cannot stretch the table.
    /// </summary>
    private const int MaxValueWidth = 48;

    /// <summary>The section a stale grant is removed from.</summary>
    private const string AnalyticsSection = "analytics";

    /// <summary>
    /// Typed keys shorter than this skip the prefix match, since a one- or two-letter prefix fits
    /// too many keys to be a useful suggestion.
    /// </summary>
    private const int MinPrefix = 3;

    /// <summary>
    /// Shows one setting: as JSON, or its shown value. A setting that is not set is reported as
    /// an error and exits 1.
    /// </summary>
    /// <param name="scope">
    /// <c>bridavan config get &lt;key&gt; -s/--scope</c>: shows what one store sets for the key.
    /// Null resolves it across every source.
    /// </param>
    public Task<int> GetAsync(string key, bool json, PersistenceScope? scope = null)
    {
        return GuardAsync(async () =>
        {
            // An explicit scope reads only that store; otherwise every source is resolved and the
            // winner reported.
            var resolved = scope is { } s
                ? await config.ResolveInAsync(key, s).ConfigureAwait(false)
                : await config.ResolveAsync(key).ConfigureAwait(false);

            if (json)
            {
                await output.WriteLineAsync(resolved.ToJson().ToJsonString()).ConfigureAwait(false);
            }
            else if (resolved.Shown is { } shown)
            {
                await output.WriteLineAsync(shown).ConfigureAwait(false);
            }
            else
            {
                // Nothing is printed to standard output here, so a script capturing the value gets
                // an empty result rather than a message.
                console.Error($"{resolved.Key} is not set.");
            }

            // The exit code follows the value, not what was printed: JSON output for an unset key
            // still exits 1.
            return resolved.Value is null ? 1 : 0;
        });
    }

    /// <summary>
    /// Prints every setting, as a table or as a JSON array.
    /// </summary>
    /// <param name="scope">
    /// <c>bridavan config list -s/--scope</c>: lists what one store sets. Null resolves every key
    /// across every source.
    /// </param>
    public Task<int> ListAsync(bool json, PersistenceScope? scope = null)
    {
        return GuardAsync(() => ListCoreAsync(json, scope));
    }

    private async Task<int> ListCoreAsync(bool json, PersistenceScope? scope)
    {
        var all = scope is { } given ? await config.ResolveAllInAsync(given).ConfigureAwait(false) : await config.ResolveAllAsync().ConfigureAwait(false);

        // The empty-scope notice is for people only; JSON output stays an array, empty or not.
        if (!json && scope is { } s && all.Count == 0)
        {
            console.Info($"{SettingSource.Of(s).Label} holds no settings.");
            return 0;
        }

        await output.WriteAsync(Listed(all, json)).ConfigureAwait(false);
        return 0;
    }

    /// <summary>
    /// The listing in the requested form. <c>--json</c> is always an array, so a client reads
    /// key, value, source and, when something else decides the value, note off it.
    /// </summary>
    private static string Listed(IReadOnlyList<ResolvedSetting> all, bool json)
    {
        return json
            ? new JsonArray([.. all.Select(r => (JsonNode)r.ToJson())]).ToJsonString()
                + Environment.NewLine
            : Table(all);
    }

    /// <summary>
    /// Key | value | source | note. A value longer than the column keeps its start and its
    /// end: the tail is what a path is recognised by.
    /// </summary>
    private static string Table(IReadOnlyList<ResolvedSetting> all)
    {
        // Keys with neither a value nor a note carry nothing to show and are left out of the
        // table.
        var rows = all.Where(r => r.Value is not null || r.Note is not null).ToList();

        if (rows.Count == 0)
        {
            return string.Empty;
        }

        var keyWidth = Math.Max(Header.Key.Length, rows.Max(r => r.Key.Length)) + ColumnGap;
        // The value column is capped at MaxValueWidth, but never narrower than its header.
        var valueWidth = Math.Min(
            MaxValueWidth,
            Math.Max(Header.Value.Length, rows.Max(r => (r.Shown ?? "").Length))) + ColumnGap;
        string Value(ResolvedSetting row) => Middle(row.Shown ?? "", valueWidth - ColumnGap);
        var sourceWidth = Math.Max(Header.Source.Length, rows.Max(r => r.Source.Label.Length)) + ColumnGap;

        var table = new StringBuilder();
        table.AppendLine((Header.Key.PadRight(keyWidth) + Header.Value.PadRight(valueWidth)
            + Header.Source.PadRight(sourceWidth) + Header.Note).TrimEnd());

        foreach (var row in rows)
        {
            // TrimEnd drops the padding left when a row has no note, so lines carry no trailing
            // spaces.
            table.AppendLine((row.Key.PadRight(keyWidth) + Value(row).PadRight(valueWidth)
                + row.Source.Label.PadRight(sourceWidth) + row.Note).TrimEnd());
        }

        return table.ToString();
    }

    internal static string Middle(string text, int width)
    {
        if (text.Length <= width)
        {
            return text;
        }

        // Two thirds of the room after the ellipsis goes to the tail. For width 10: tail is 6,
        // head is 3, giving "abc…uvwxyz".
        var tail = (width - 1) * 2 / 3;

        return string.Concat(text.AsSpan(0, width - 1 - tail), "…", text.AsSpan(text.Length - tail));
    }

    /// <summary>
    /// Sets one or more settings by key: <c>bridavan config set &lt;key&gt; &lt;value&gt; [&lt;key&gt;
    /// &lt;value&gt; …]</c>. A secret's value is never taken from the command line: it is read
    /// from the terminal, hidden while it is typed, or from standard input under
    /// <paramref name="stdin"/>. Granting the analytics consent asks for it first.
    /// </summary>
    public Task<int> SetAsync(IReadOnlyList<string> tokens, bool stdin, bool yes, PersistenceScope? scope, CancellationToken cancellationToken)
    {
        return GuardAsync(async () =>
        {
            var (assignments, parsed) = await ParseAsync(tokens, stdin, cancellationToken).ConfigureAwait(false);

            if (assignments is null)
            {
                return parsed;
            }

            // The consent question is asked once for the whole command, before anything in it is
            // written.
            if (assignments.Any(GrantsConsent))
            {
                // A declined question changes nothing, and changing nothing is a complete
                // answer: the command exits clean.
                if (await ConsentAsync(yes, cancellationToken).ConfigureAwait(false) is { } declined)
                {
                    return declined;
                }

                // A stale grant does not stay written over a dropped one: the question is asked
                // again, rather than read off a line that no longer says what it did.
                await ForgetOutdatedGrantAsync(scope, cancellationToken).ConfigureAwait(false);
            }

            return await ApplyAsync(assignments, scope, cancellationToken).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// A grant recorded against an earlier version of the consent text is removed, with its
    /// section, from <paramref name="scope"/> before the new grant is written.
    /// </summary>
    private async Task ForgetOutdatedGrantAsync(PersistenceScope? scope, CancellationToken cancellationToken)
    {
        var resolved = await config.ResolveAsync().ConfigureAwait(false);
        var current = resolved.Value.Get<AnalyticsConfig>();

        // Only a grant on a text version other than 2 is stale; a declined or missing consent is
        // left alone.
        if (current is { Consent: ConsentDecision.Granted } && current.ConsentTextVersion != 2)
        {
            // Removes the whole analytics section from the target scope, so the new grant is
            // written without old fields beside it.
            await config.SetAsync([], new[] { AnalyticsSection }, scope, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the assignments and reports the outcome.
    /// </summary>
    public async Task<int> ApplyAsync(IReadOnlyList<KeyValuePair<string, string>> assignments, PersistenceScope? scope, CancellationToken cancellationToken)
    {
        var change = await config.SetAsync(assignments, [], scope, cancellationToken).ConfigureAwait(false);

        await ReportAsync(assignments, change).ConfigureAwait(false);
        return 0;
    }

    /// <summary>Runs <paramref name="command"/> under the command's error contract, for the verbs that come from outside this class.</summary>
    public Task<int> RunAsync(Func<Task<int>> command)
    {
        return GuardAsync(command);
    }

    // ===== bridavan config unset =====

    /// <summary>
    /// Removes stored values: <c>bridavan config unset &lt;key&gt;…</c>. Removing what is not
    /// there changes nothing and exits 0, so it is safe to run from setup scripts first.
    /// </summary>
    public Task<int> UnsetAsync(IReadOnlyList<string> keys, PersistenceScope? scope, CancellationToken cancellationToken)
    {
        return GuardAsync(async () =>
        {
            // 'workspace' is the signed-in account, which 'bridavan logout' owns.
            if (keys.Any(CliConfig.IsWorkspace))
            {
                console.Error("The workspace cannot be unset: 'bridavan logout' signs the CLI out.");
                return 2;
            }

            var change = await config.SetAsync([], keys, scope, cancellationToken).ConfigureAwait(false);

            // ScopeOf tells which scope each key was removed from, so keys are reported together
            // per store.
            foreach (var group in keys.GroupBy(change.ScopeOf))
            {
                console.Info($"{string.Join(", ", group)} unset ({SettingSource.Of(group.Key).Label}).");
            }

            ReportChecks(change);
            ReportRestart(keys);

            return 0;
        });
    }

    /// <summary>
    /// Turns <c>set</c>'s tokens into assignments. A secret's value comes from the
    /// <paramref name="stdin"/> stream, used by the first secret only, or from the terminal with
    /// echo off; a secret followed by a token that is no key of its own is refused, since that
    /// token would be the secret on the command line.
    /// </summary>
    private async Task<(List<KeyValuePair<string, string>>? Assignments, int Exit)> ParseAsync(
        IReadOnlyList<string> tokens,
        bool stdin,
        CancellationToken cancellationToken)
    {
        var assignments = new List<KeyValuePair<string, string>>();
        var stdinUsed = false;
        var pending = new Queue<string>(tokens);

        while (pending.TryDequeue(out var token))
        {
            // Get throws for an unknown key; GuardAsync turns that into exit 2 with a suggestion.
            var key = CanonicalKey(token);

            if (IsSecret(key))
            {
                // A value after a secret's key would land in the shell's history, so it is refused;
                // a following key starts the next pair.
                if (pending.TryPeek(out var next) && !IsKey(next))
                {
                    console.Error(
                        $"{key} is a secret and never an argument, where it would land in the shell's history: "
                        + $"run 'bridavan config set {key}' at a terminal, or pipe it with --stdin.");
                    return (null, 2);
                }

                // Standard input is read only once, so only the first secret may take it; later
                // secrets are prompted at a terminal or refused.
                var (value, exit) = await SecretAsync(key, stdin && !stdinUsed, cancellationToken).ConfigureAwait(false);

                if (value is null)
                {
                    return (null, exit);
                }

                stdinUsed |= stdin;
                assignments.Add(KeyValuePair.Create(key, value));
            }
            else
            {
                // A non-secret key as the last token has no value to pair with.
                if (!pending.TryDequeue(out var value))
                {
                    console.Error($"{key} needs a value: bridavan config set {key} <value>.");
                    return (null, 2);
                }

                assignments.Add(KeyValuePair.Create(key, value));
            }
        }

        // Only reached with no tokens, since every other path either adds an assignment or
        // returns.
        if (assignments.Count == 0)
        {
            console.Error("bridavan config set needs a key and a value: bridavan config set <key> <value> [<key> <value> …].");
            return (null, 2);
        }

        return (assignments, 0);
    }

    /// <summary>
    /// The catalogue's spelling of a key the developer typed: the path is what the library
    /// writes and what every diagnostic names, so it is what this command reports and stores.
    /// </summary>
    private static string CanonicalKey(string token) =>
        CliConfig.IsWorkspace(token) ? "workspace" : CliConfig.Catalog.Get(token).Path;

    /// <summary>
    /// Whether this token is a key of its own rather than the value that follows one.
    /// </summary>
    private static bool IsKey(string token)
    {
        return CliConfig.IsWorkspace(token) || CliConfig.Catalog.Find(token) is not null;
    }

    /// <summary>Whether a key holds a secret.</summary>
    private static bool IsSecret(string key)
    {
        return CliConfig.Catalog.Find(key)?.Secret == true;
    }

    private async Task<(string? Value, int Exit)> SecretAsync(string key, bool fromStdin, CancellationToken cancellationToken)
    {
        string? entered;

        if (fromStdin)
        {
            // Trimming drops the trailing newline a pipe usually adds.
            entered = (await io.ReadStdin().ConfigureAwait(false)).Trim();
        }
        else if (io.Interactive)
        {
            entered = await PromptAsync(key, cancellationToken).ConfigureAwait(false);

            if (entered is null)
            {
                // 130 is the conventional exit code for an interrupt, used when the hidden prompt
                // returns nothing.
                return (null, 130);
            }
        }
        else
        {
            console.Error($"{key} is a secret: pipe it with --stdin, or run the command at a terminal.");
            return (null, 2);
        }

        // An empty secret never overwrites a stored one; the command fails with 2 instead.
        if (entered.Length > 0)
        {
            return (entered, 0);
        }

        console.Error($"{key} was empty, so the stored value is kept.");
        return (null, 2);
    }

    private async Task<string?> PromptAsync(string key, CancellationToken cancellationToken)
    {
        var field = CliConfig.Catalog.Get(key);

        if (IsCredentialsFile(key))
        {
            console.Ask($"Path of the credentials file ({key}): ", newLine: false);
            var path = (await io.Input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();

            // Enter at the path is giving up, not an empty credentials file: the error then
            // names the two ways the key can still be set.
            return string.IsNullOrEmpty(path) ? "" : await ReadFileAsync(path, cancellationToken).ConfigureAwait(false);
        }

        return (await io.ReadSecret($"{field.Description} ({key}): ", cancellationToken).ConfigureAwait(false))?.Trim();
    }

    /// <summary>
    /// A key whose value is read from a credentials file, so the prompt asks for the file's path.
    /// </summary>
    public static bool IsCredentialsFile(string key) => key.EndsWith(".credentials", StringComparison.Ordinal);

    /// <summary>
    /// The whole file, or a <see cref="CliConfigException"/> that names it when it cannot be read.
    /// </summary>
    public static async Task<string> ReadFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new CliConfigException($"The credentials file '{path}' could not be read: {ex.Message}");
        }
    }

    private static bool GrantsConsent(KeyValuePair<string, string> assignment)
    {
        return assignment.Key == ConsentKey
            && CliConfig.Catalog.Get(ConsentKey).Parse(assignment.Value, "the command line") is JsonValue text
            && text.TryGetValue<string>(out var value) && value == Granted;
    }

    /// <summary>
    /// Asks for the analytics consent on a grant: shows its text and, at a terminal, reads a "yes"
    /// of the developer's own (<paramref name="yes"/> is '--yes', for a script or an answer file).
    /// Returning null grants the consent; an exit code declines it, and no decline writes
    /// the file.
    /// </summary>
    private async Task<int?> ConsentAsync(bool yes, CancellationToken cancellationToken)
    {
        console.Ask(AnalyticsConsentText.AsPlainText(), newLine: true);

        // The text is still shown under --yes, so a log records what was agreed to.
        if (yes)
        {
            return null;
        }

        // A non-interactive grant without --yes is refused with 2, not treated as declined, so
        // scripts see a failure.
        if (!io.Interactive)
        {
            console.Error("Granting the analytics consent needs your yes to the text above: run the command at a terminal, or pass --yes.");
            return 2;
        }

        console.Ask("Share usage data with BridaVan? [yes/no]: ", newLine: false);
        var answer = (await io.Input.ReadLineAsync(cancellationToken).ConfigureAwait(false))?.Trim();

        // Only a "yes" is taken as consent; any other reply declines and exits 0.
        if (answer is not null && (answer.Equals("yes", StringComparison.OrdinalIgnoreCase) || answer.Equals("y", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        console.Info("Nothing changed: the consent was not given.");
        return 0;
    }

    /// <summary>
    /// The outcome of a write: each value as stored, grouped by the scope it went to, the keys
    /// another source decides, the checks' results and whether a restart applies them.
    /// </summary>
    private async Task ReportAsync(IReadOnlyList<KeyValuePair<string, string>> assignments, CliConfigChange change)
    {
        // Reported per scope, so several keys written to one scope share one line.
        foreach (var group in assignments.GroupBy(a => change.ScopeOf(a.Key)))
        {
            var stored = await config.StoredAsync(group.Key).ConfigureAwait(false);

            console.Info($"{string.Join(", ", group.Select(a => $"{a.Key} = {Shown(a, stored)}"))} ({SettingSource.Of(group.Key).Label}).");
        }

        // A key an environment variable overrides is warned about below instead.
        foreach (var path in change.Shadowed.Where(p => config.OverriddenBy(p) is null))
        {
            console.Warning($"{path} is set in a scope that wins over this one, so runs here use that value: 'bridavan config list' shows where.");
        }

        foreach (var key in assignments.Select(a => a.Key))
        {
            if (config.OverriddenBy(key) is { } overridingVariable)
            {
                console.Warning(
                    $"{overridingVariable} is set here, so commands and runs in this environment use its value for {key}.");
            }

            // A stored value that is not used says why in its note.
            if (!CliConfig.IsWorkspace(key) && await config.ResolveAsync(key).ConfigureAwait(false) is { Used: false, Note: { } note })
            {
                console.Warning($"{key} is stored, but {note}.");
            }
        }

        ReportChecks(change);
        ReportRestart(assignments.Select(a => a.Key).ToArray());
    }

    /// <summary>
    /// The value as the developer sees it: as the store holds it, a secret masked.
    /// </summary>
    private static string Shown(KeyValuePair<string, string> assignment, Config stored)
    {
        // The workspace is not a catalogue field, so its value is shown as given rather than read
        // back from the store.
        var value = CliConfig.IsWorkspace(assignment.Key)
            ? assignment.Value
            : Text(ConfigEditor.Get(stored, assignment.Key)) ?? "";

        return IsSecret(assignment.Key) ? CliMask.Of(value) : value;
    }

    private static string? Text(JsonNode? value)
    {
        // String values are shown bare, while other JSON values are shown as JSON text, e.g. true
        // or 3.
        return value is JsonValue json && json.TryGetValue<string>(out var text) ? text : value?.ToJsonString();
    }

    /// <summary>
    /// What validating the written values found, and any credential set for another host that was
    /// dropped.
    /// </summary>
    private void ReportChecks(CliConfigChange change)
    {
        foreach (var path in change.CredentialsDropped)
        {
            console.Info($"The stored key of {path} was removed: it was entered for another host.");
        }

        foreach (var check in change.Checks)
        {
            if (check.Result.Ok)
            {
                console.Info($"Checking {check.Section} … ok.");
            }
            else
            {
                // A bad key is stored, not refused, so this warns instead of failing the command.
                console.Warning(
                    $"Checking {check.Section} … failed: {check.Result.Error ?? "the provider refused it."} " +
                    "The values are stored, and BridaVan Desktop asks to set the model up until a check passes.");
            }
        }
    }

    /// <summary>
    /// Tells the developer that BridaVan Desktop applies the keys from its next start, when any of
    /// them applies only after a restart.
    /// </summary>
    private void ReportRestart(IReadOnlyList<string> keys)
    {
        var affected = keys.Count(k => CliConfig.Catalog.Find(k)?.AppliesAfterRestart == true);

        if (affected == 0)
        {
            return;
        }

        console.Info("BridaVan Desktop uses " + (affected == 1 ? "it" : "them") + " from its next start.");
    }

    /// <summary>
    /// Runs one verb under the exit-code contract: an unknown key or an invalid value is 2, a
    /// store that cannot be opened or written is 3, so a headless caller can tell "fix your
    /// input" from "retry elsewhere".
    /// </summary>
    private async Task<int> GuardAsync(Func<Task<int>> command)
    {
        try
        {
            return await command().ConfigureAwait(false);
        }
        catch (UnknownSettingException missing)
        {
            console.Error(UnknownKey(missing.Path));
            return 2;
        }
        catch (Exception ex) when (ex is ConfigValueInvalidException or ConfigInvalidException or ConfigScopeRefusedException)
        {
            console.Error(ex.Message);
            return 2;
        }
        catch (Exception ex) when (ex is ConfigException or MachineSettingException or CliConfigException)
        {
            console.Error(ex.Message);
            return 3;
        }
        catch (Exception ex) when (StoreRefused(ex))
        {
            // A store that could not be read or written, or a secret store that was unusable.
            console.Error($"This machine's settings could not be read or written: {ex.Message.TrimEnd('.')}.{CliAccount.KeychainHint}");
            return 3;
        }
    }

    /// <summary>
    /// The diagnostic for a key the stores do not define; internal so a test pins the
    /// wording against the path it is about.
    /// </summary>
    internal static string UnknownKey(string key)
    {
        var sections = CliConfig.Catalog.Sections.Where(s => CliConfig.Catalog.FieldsOf(s.Key).Any())
            .Select(s => s.Key)
            .Append("workspace")
            .Order(StringComparer.Ordinal)
            .ToArray();

        var message = $"Unknown setting '{key}'. Sections: {string.Join(", ", sections)}. 'bridavan config list' shows every key.";

        // Matching is case-insensitive on a trimmed copy, but the message quotes the key as typed.
        var close = Closest(key.Trim().ToLowerInvariant());

        return close is null ? message : message + " Did you mean " + close + "?";
    }

    /// <summary>
    /// The setting a typo was aimed at: a case-insensitive prefix first, then the nearest edit
    /// within a distance that grows with the typed length. The candidates are the workspace key
    /// and every editable field's catalogue path.
    /// </summary>
    private static string? Closest(string typed)
    {
        var candidates = new List<string> { "workspace" };
        candidates.AddRange(CliConfig.Catalog.Fields.Where(f => f.Editable).Select(f => f.Path));

        var known = candidates.ToArray();

        if (typed.Length >= MinPrefix)
        {
            if (known.FirstOrDefault(k => k.StartsWith(typed, StringComparison.OrdinalIgnoreCase)) is { } prefixed)
            {
                return prefixed;
            }
        }

        // The allowed edits grow by one per eight characters, with at least one. A 20-character
        // key allows 2 edits.
        var allowed = Math.Max(1, typed.Length / 8);

        return known
            .Select(k => (Key: k, Distance: Distance(typed, k.ToLowerInvariant())))
            .Where(c => c.Distance <= allowed)
            .OrderBy(c => c.Distance)
            .Select(c => c.Key)
            .FirstOrDefault();
    }

    /// <summary>Levenshtein distance between the two strings.</summary>
    private static int Distance(string a, string b)
    {
        // Keeps only two rows of the edit table, so memory is proportional to the length of b.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();

        for (var i = 1; i <= a.Length; i++)
        {
            var next = new int[b.Length + 1];

            next[0] = i;

            for (var j = 1; j <= b.Length; j++)
            {
                var substitution = row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1);

                // Takes the cheapest of substitution, deletion (row[j] + 1) and insertion (next[j
                // - 1] + 1).
                next[j] = Math.Min(substitution, Math.Min(row[j], next[j - 1]) + 1);
            }

            row = next;
        }

        return row[b.Length];
    }

    /// <summary>
    /// What a store could not do with a valid value: it cannot be opened or written, it holds an
    /// unreadable value, or the OS secret store is unusable.
    /// </summary>
    private static bool StoreRefused(Exception ex)
    {
        // These types are broad, so this filter must stay behind the specific config exception
        // filters.
        return ex is InvalidOperationException or System.Security.Cryptography.CryptographicException or FormatException
            or IOException or UnauthorizedAccessException;
    }

    /// <summary>
    /// The column header labels, named instead of repeated at each use so a changed spelling
    /// changes them together.
    /// </summary>
    private static class Header
    {
        public const string Key = "KEY";
        public const string Value = "VALUE";
        public const string Source = "SOURCE";
        public const string Note = "NOTE";
    }
}
