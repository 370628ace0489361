using System.Text.Json;
using System.Text.Json.Serialization;
using BridaVan.Shared.Storage;

namespace BridaVan.TestCenter.Services.Git;

/// <summary>
/// A supported commit message format, with the user-facing texts for it: a label and a
/// <see cref="Description"/> for the settings dialog, the commit dialog's
/// <see cref="Example"/>, and the exact conventions handed to the agent as
/// <see cref="Rules"/>. The rules text is the single source of truth for a format — the
/// dialog label and example always show the same format the agent is told to follow.
/// </summary>
public sealed record CommitMessageFormatInfo(
    CommitMessageFormat Format,
    string Label,
    string Description,
    string Example,
    string Rules);

/// <summary>
/// The supported commit message formats.
/// </summary>
public static class CommitMessageFormats
{
    /// <summary>
    /// The default format, used until the user picks another one in the team settings.
    /// </summary>
    public const CommitMessageFormat Default = CommitMessageFormat.ConventionalCommits;

    /// <summary>
    /// The metadata for <paramref name="format"/>, or the first format when it is unknown.
    /// </summary>
    public static CommitMessageFormatInfo Get(CommitMessageFormat format) =>
        All.FirstOrDefault(f => f.Format == format) ?? All[0];

    /// <summary>
    /// All supported formats.
    /// </summary>
    public static IReadOnlyList<CommitMessageFormatInfo> All { get; } = [
        new(
            CommitMessageFormat.ConventionalCommits,
            "Conventional Commits",
            "type(scope): description — the widely used conventionalcommits.org format.",
            "test(login): add invalid password case",
            """
            - The first line is `<type>(<optional scope>): <description>`.
            - Types: feat, fix, test, docs, refactor, style, perf, build, ci, chore. Adding or
              changing tests is `test`; changing prompts or tools is `feat` or `fix`.
            - The scope is optional and names the area, e.g. a test folder or feature.
            - The description is imperative, lowercase, without a trailing period, and the
              whole first line has at most 72 characters.
            - Only when several distinct changes are worth naming, add a blank line and a
              short bullet list ("- ...").
            - Mark a breaking change with `!` after the type and a `BREAKING CHANGE:` footer.
            """),
        new(
            CommitMessageFormat.Angular,
            "Angular Commit",
            "type(scope): subject — Angular's convention with a required scope.",
            "test(checkout): cover expired card payment",
            """
            - The first line is `<type>(<scope>): <subject>`; the scope is required.
            - Types: build, ci, docs, feat, fix, perf, refactor, test. There is no `chore`.
            - The subject is imperative present tense ("change", not "changed"), starts
              lowercase, has no trailing period, and the first line has at most 100 characters.
            - After a blank line, a body may explain the motivation for the change and
              contrast it with the previous behaviour.
            - A footer holds `BREAKING CHANGE: ...` or references like `Closes #123`.
            """),
        new(
            CommitMessageFormat.TicketDriven,
            "Ticket-Driven",
            "TICKET-123: summary — every commit starts with its ticket key.",
            "QA-142: Add regression test for login timeout",
            """
            - The first line is `<TICKET-KEY>: <summary>`.
            - Take the ticket key (e.g. QA-142, PROJ-7) from the branch name. If the branch
              name contains none, start with `TICKET-000` so the tester notices and fills it in.
            - The summary is imperative, capitalized, without a trailing period; the first
              line has at most 72 characters.
            - Only when several distinct changes are worth naming, add a blank line and a
              short bullet list ("- ...").
            """),
        new(
            CommitMessageFormat.GitStandard,
            "Git Standard Rules",
            "The classic seven rules: 50-character subject, blank line, wrapped body.",
            "Add setup guide for the test environment",
            """
            - Separate the subject from the body with a blank line.
            - Limit the subject line to 50 characters.
            - Capitalize the subject line and do not end it with a period.
            - Use the imperative mood in the subject line ("Add", not "Added").
            - Wrap the body at 72 characters.
            - Use the body to explain what changed and why, not how. Omit the body for a
              small, self-explanatory change.
            """),
        new(
            CommitMessageFormat.Emoji,
            "Emoji-Based Format",
            "gitmoji — one emoji that classifies the change, then a summary.",
            "✅ Add checkout tests for expired cards",
            """
            - The first line is `<emoji> <summary>` with exactly one gitmoji emoji.
            - Pick the emoji by the kind of change: ✅ add or update tests, ✨ new capability,
              🐛 fix, 📝 documentation, ♻️ refactor, 🔧 configuration, 🔥 remove code or files,
              🚚 move or rename, 🎨 structure or formatting.
            - The summary is imperative, capitalized, without a trailing period; the first
              line has at most 72 characters.
            - Only when several distinct changes are worth naming, add a blank line and a
              short bullet list ("- ...").
            """),
        new(
            CommitMessageFormat.Custom,
            "Custom",
            "Your own rules, written below.",
            "",
            ""),
    ];
}

/// <summary>
/// Team-level settings for how the agent's commit message is written, chosen in the
/// settings dialog and stored locally. The chosen format is rendered with
/// <see cref="Rules"/> into the commit prompt, so the agent writes the message
/// in exactly that format.
/// </summary>
/// <param name="Format">The chosen format.</param>
/// <param name="CustomRules">
/// The free-form rules the user typed, used only when <paramref name="Format"/> is
/// <see cref="CommitMessageFormat.Custom"/>; otherwise ignored.
/// </param>
public sealed record CommitMessageSettings(
    CommitMessageFormat Format,
    string? CustomRules = null)
{
    /// <summary>
    /// The defaults — <see cref="CommitMessageFormats.Default"/>, no
    /// custom rules.
    /// </summary>
    public static CommitMessageSettings Default { get; } = new(CommitMessageFormats.Default);

    /// <summary>
    /// The rules to hand to the agent for this format: the chosen format's fixed text, or —
    /// for <see cref="CommitMessageFormat.Custom"/> — the user's own rules (falling back to
    /// Conventional Commits when they are empty).
    /// </summary>
    public string Rules() => Format == CommitMessageFormat.Custom
        ? (string.IsNullOrWhiteSpace(CustomRules)
            ? CommitMessageFormats.Get(CommitMessageFormat.ConventionalCommits).Rules
            : CustomRules.Trim())
        : CommitMessageFormats.Get(Format).Rules;
}

/// <summary>
/// Persists <see cref="CommitMessageSettings"/> in the user's browser storage, behind a
/// version field so the shape can be changed compatibly later: when the stored version
/// is not the current one, or the stored data cannot be read, the settings read as
/// empty and fall back to the defaults.
/// </summary>
public sealed class CommitMessageSettingsService(ILocalStorage local)
{
    /// <summary>
    /// The storage key for the settings.
    /// </summary>
    const string StorageKey = "commit_message_settings";

    /// <summary>
    /// The current storage format version.
    /// </summary>
    const int CurrentVersion = 1;

    /// <summary>
    /// The reader drops any payload whose stored version differs from the current one, so a changed
    /// record shape needs a new version number; older stored settings then read as absent and
    /// become the defaults.
    /// </summary>
    private readonly VersionedStore<CommitMessageSettings> _store = new(
        local,
        StorageKey,
        CurrentVersion,
        s => JsonSerializer.Serialize(s, Json),
        (json, version) => version == CurrentVersion ? TryDeserialize(json) : null);

    /// <summary>
    /// The currently loaded settings. Read it after <see cref="Changed"/> events or
    /// <see cref="LoadAsync"/> returns.
    /// </summary>
    public CommitMessageSettings Current { get; private set; } = CommitMessageSettings.Default;

    /// <summary>
    /// Raised after the in-memory settings were (re)loaded from or saved to storage.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Loads the settings from browser storage and makes them <see cref="Current"/>,
    /// falling back to the defaults when none are stored.
    /// </summary>
    public async Task<CommitMessageSettings> LoadAsync()
    {
        // A null result covers three cases: nothing stored, a version mismatch, and JSON that
        // would not parse. All three end as the defaults below.
        var loaded = await _store.LoadAsync();
        // Current is never null, so readers can use it before LoadAsync finishes and still get the
        // default format.
        Current = loaded ?? CommitMessageSettings.Default;
        // Changed fires even when the defaults are used, so listeners refresh after every load and
        // not only after a save.
        Changed?.Invoke();
        return Current;
    }

    /// <summary>
    /// Decodes the stored JSON or returns null when it is corrupt.
    /// </summary>
    private static CommitMessageSettings? TryDeserialize(string json)
    {
        // Only a JsonException is caught. Any other failure during decoding still reaches the
        // caller of LoadAsync.
        try
        {
            // An enum name the converter does not know makes this throw, so the whole record falls
            // back rather than keeping the custom rules.
            return JsonSerializer.Deserialize<CommitMessageSettings>(json, Json);
        }
        catch (JsonException)
        {
            // Corrupt data reads as if nothing were stored. The next save overwrites it.
            return null;
        }
    }

    /// <summary>
    /// Stores the given settings, makes them <see cref="Current"/> and raises
    /// <see cref="Changed"/>.
    /// </summary>
    public async Task SaveAsync(CommitMessageSettings settings)
    {
        // Storage is written before Current changes. If the write throws, Current keeps the old
        // value and no Changed event is raised.
        await _store.SaveAsync(settings);
        // The instance passed in is kept as Current. Because the record is immutable, later reads
        // see exactly what was saved.
        Current = settings;
        Changed?.Invoke();
    }

    /// <summary>
    /// The record JSON options, storing the format as its name so the stored settings
    /// stay readable.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
}
