using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools;
using BridaVan.Tools.Web;

namespace BridaVan.Operations.Run.Engine.Tools.Store;

/// <summary>
/// A tool that lets a web runner read the current page instead of looking at it.
/// Where the agent sees only what a screenshot shows, it can read exact values,
/// reach elements outside the visible area, and find text a user never sees.
/// Three ways in: the structure, the rendered text, or the page's own source.
/// </summary>
[StoreTool(
    Id = "read_page",
    Kind = ToolKind.Optional,
    Name = "Read web page",
    Icon = "file-code",
    Blurb = "Let the web agent read the page's structure, text and source.",
    Details =
        "Normally the agent only sees screenshots, and reads every value from pixels. With this on, it can also read " +
        "the page itself: the structure (fields, buttons, tables with their labels, values and states), the text of " +
        "the page or of one part of it, and a search through the HTML source — which also finds values the page " +
        "holds but never shows, such as an order ID in the page's data. Use it for exact checks and for elements " +
        "that are hard to see. Leave it off for tests about what the user actually sees: a value the agent read " +
        "from the page need not be visible. Web runs only.",
    ConfigType = typeof(Config))]
public sealed class ReadWebPageTool : Tool, IConfigurableTool
{
    /// <summary>
    /// The same id as the StoreTool attribute's Id, so the tool the agent calls and the entry its
    /// setting is stored under stay one.
    /// </summary>
    public const string ToolName = "read_page";

    public const string ToolDescription =
        "Read the current web page as text instead of looking at it. Use it to check exact values (a " +
        "field's value, a price, a table cell, an ID) and to find elements that are small, low-contrast or " +
        "outside the visible area. Screenshots still show what the user sees: when a test is about what is " +
        "visible, confirm it with a screenshot. Modes: 'structure' returns the accessibility tree as YAML " +
        "(roles, names, values, states; hidden elements are left out) — start here. 'text' returns the " +
        "rendered text. 'search' searches the page's HTML source, including script and JSON data a user " +
        "never sees, for 'query' and returns each match with its surroundings — use it for values the " +
        "page holds but does not show, such as an order ID. Narrow any mode to part of the page with 'role' " +
        "(and 'name') as the structure shows them, or with a CSS 'selector'. Long results are cut; narrow " +
        "the read when one is.";

    private const string ModeStructure = "structure";
    private const string ModeText = "text";
    private const string ModeSearch = "search";

    /// <summary>The limit a run starts with — the same number the <see cref="Config"/> field starts with.</summary>
    public const int DefaultMaxCharacters = 20000;

    /// <summary>The lowest limit the setting accepts: enough for one small part of a page.</summary>
    public const int MinMaxCharacters = 1000;

    /// <summary>The most matches a 'search' returns, so a short term cannot flood the context.</summary>
    public const int MaxSearchHits = 20;

    /// <summary>
    /// Characters of source kept on each side of a search match. Example: a 5-character match at
    /// index 400 shows the span from 250 to 555.
    /// </summary>
    public const int SearchContextCharacters = 150;

    // The highest limit the setting accepts: well above the default, because a small limit that simply cuts
    // rather than asks mis-teaches the agent to settle for less.
    private const int MaxReadLimit = 200000;

    /// <summary>
    /// Given a content kind and an optional scope, returns one string per matched element, or one
    /// for the whole page when the scope is null. An empty list means nothing matched.
    /// </summary>
    private readonly Func<WebPageContent, WebElementScope?, CancellationToken, Task<IReadOnlyList<string>>> _read;
    /// <summary>
    /// Until Configure runs, reads are cut at the default limit.
    /// </summary>
    private int _maxCharacters = DefaultMaxCharacters;

    internal ReadWebPageTool(Func<WebPageContent, WebElementScope?, CancellationToken, Task<IReadOnlyList<string>>> read)
        : base(ToolName, ToolDescription, CreateInputSchema())
    {
        _read = read;
        // Marks the tool's results as cacheable.
        IsCacheable = true;
    }

    public ReadWebPageTool(BridaVan.Devices.Drivers.Playwright.WebTarget target) : this(target.ReadPageAsync)
    {
    }

    public void Configure(IReadOnlyDictionary<string, string> config)
    {
        // The binder supplies the Config defaults for settings that are not given, so an empty
        // dictionary leaves the default limit.
        _maxCharacters = StoreToolConfigBinder.Bind<Config>(config).MaxCharacters;
    }

    public static JsonObject CreateInputSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["mode"] = Mode(),
            ["role"] = JsonSchema.String(
                "Read only elements with this ARIA role, as the structure shows it, " +
                "e.g. 'table', 'form', 'textbox', 'heading', 'dialog'."
            ),
            ["name"] = JsonSchema.String(
                "With 'role': only elements whose accessible name contains this text (case-insensitive), " +
                "e.g. 'Order summary'."
            ),
            ["selector"] = JsonSchema.String(
                "Read only elements matching this CSS selector, e.g. '#checkout' or 'script#pageValue'. " +
                "With 'role', the role's elements inside them."
            ),
            ["query"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] =
                    "For 'search': one or more terms, any of which counts as a match (case-insensitive, plain " +
                    "text, no patterns). Give the spellings a page may use, e.g. ['orderid', 'order_id', 'Bestellnummer'].",
            },
        },
        ["required"] = new JsonArray("mode"),
    };

    /// <summary>
    /// Builds the 'mode' property with an enum, so the schema names the three modes the switch in
    /// InvokeAsync accepts.
    /// </summary>
    private static JsonObject Mode()
    {
        var schema = JsonSchema.String(
            $"'{ModeStructure}' for the accessibility tree, '{ModeText}' for the rendered text, '{ModeSearch}' to search the HTML source for 'query'."
        );
        schema["enum"] = new JsonArray(ModeStructure, ModeText, ModeSearch);
        return schema;
    }

    public override async ValueTask<ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default
    )
    {
        // Argument returns null for missing, non-string or blank values and trims the rest. A
        // blank 'role' therefore counts as no role.
        var mode = Argument(input, "mode");
        var role = Argument(input, "role");
        var name = Argument(input, "name");
        var selector = Argument(input, "selector");

        // A name matches against a role's accessible name, so it means nothing alone. This error
        // is returned before any page read happens.
        if (name is not null && role is null)
        {
            return ToolResult.Error(
                "'name' narrows a 'role'; give the role too, e.g. role 'table' with name 'Order summary'."
            );
        }

        // A null scope means the whole page. A scope is built only when a role or a selector
        // narrows the read.
        var scope = role is null && selector is null ? null : new WebElementScope(role, name, selector);

        try
        {
            // An unknown or missing mode falls to the default branch and is returned as an error
            // rather than thrown.
            switch (mode)
            {
                case ModeStructure:
                    return await ReadAsync(WebPageContent.Structure, scope, cancellationToken)
                        .ConfigureAwait(false);
                case ModeText:
                    return await ReadAsync(WebPageContent.Text, scope, cancellationToken)
                        .ConfigureAwait(false);
                case ModeSearch:
                    return await SearchAsync(Terms(input), scope, cancellationToken).ConfigureAwait(false);
                default:
                    return ToolResult.Error($"'mode' must be '{ModeStructure}', '{ModeText}' or '{ModeSearch}'.");
            }
        }
        catch (AgentOSException exception)
        {
            return ToolResult.Error(exception.Message);
        }
    }

    private async Task<ToolResult> ReadAsync(
        WebPageContent content,
        WebElementScope? scope,
        CancellationToken cancellationToken
    )
    {
        var elements = await _read(content, scope, cancellationToken).ConfigureAwait(false);
        // No matched element is treated differently from elements with empty content. The latter
        // reaches NothingToRead below.
        if (elements.Count == 0)
        {
            return ToolResult.Error(
                $"Nothing on the page matches {Describe(scope)}. Read the structure without role and " +
                "selector to see the roles and names the page has."
            );
        }

        var text = new StringBuilder();
        // A single element is returned without the "[Element i of n]" header.
        if (elements.Count == 1)
        {
            text.Append(elements[0]);
        }
        else
        {
            if (elements.Count >= 100)
            {
                text.Append(CultureInfo.InvariantCulture, $"At least {elements.Count} elements match {Describe(scope)}; ")
                    .Append(CultureInfo.InvariantCulture, $"only the first {elements.Count} are read.\n\n");
            }

            for (var index = 0; index < elements.Count; index++)
            {
                text.Append(CultureInfo.InvariantCulture, $"[Element {index + 1} of {elements.Count}]\n")
                    .Append(elements[index])
                    .Append("\n\n");
            }
        }

        // TrimEnd drops the trailing blank line the loop appends after the last element, and turns
        // content that is only whitespace into the empty case.
        var result = text.ToString().TrimEnd();
        // The character limit applies after the headers are added, so the headers count toward it.
        return result.Length == 0 ? NothingToRead(content, scope) : Limit(result);
    }

    private static string NothingToRead(WebPageContent content, WebElementScope? scope)
    {
        var subject = scope is null ? "The page" : "The matched part of the page";
        var what = content == WebPageContent.Text ? ModeText : "readable structure";
        return $"{subject} has no {what}.";
    }

    private async Task<ToolResult> SearchAsync(
        string[] terms,
        WebElementScope? scope,
        CancellationToken cancellationToken
    )
    {
        // Terms are already trimmed, blank entries are dropped, and duplicates are removed
        // ignoring case, so a query of only blanks lands here.
        if (terms.Length == 0)
        {
            return ToolResult.Error(
                "'search' needs 'query': one or more terms to look for, e.g. ['orderid', 'order_id']."
            );
        }

        var sources = await _read(WebPageContent.Html, scope, cancellationToken).ConfigureAwait(false);
        var where = scope is null ? "the page source" : $"the source of {Describe(scope)}";
        var looking = string.Join(", ", terms.Select(term => $"'{term}'"));

        if (sources.Count == 0)
        {
            return ToolResult.Error($"Nothing on the page matches {Describe(scope)}, so there was no source to search.");
        }

        // One hit per merged window, not per occurrence. Nearby matches of different terms become
        // one snippet, and found counts snippets.
        var hits = sources.SelectMany(source => Windows(source, terms).Select(window => Snippet(source, window.Start, window.End))).ToList();
        var found = hits.Count;
        // At most MaxSearchHits snippets are listed, but found still reports the full count, so
        // the agent knows how many more there are.
        var shown = hits.Take(MaxSearchHits).ToList();
        if (found == 0)
        {
            // No match is a normal result and not an error, because the search did run.
            return $"No match for {looking} in {where}. Try other spellings, or read the structure: " +
                   "the value may be shown under another name, or load later.";
        }

        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"{found} place(s) in {where} match {looking}");
        text.Append(found > shown.Count
            ? $", the first {shown.Count} shown. Use a more specific term or a selector to see others.\n"
            : ":\n");
        for (var index = 0; index < shown.Count; index++)
        {
            text.Append(CultureInfo.InvariantCulture, $"\n[{index + 1}] ").Append(shown[index]).Append('\n');
        }

        // Up to 20 snippets of about 300 characters plus the match fit under the default limit. A
        // low setting can still cut them.
        return Limit(text.ToString().TrimEnd());
    }

    private static string Snippet(string source, int start, int end)
    {
        // The ellipses mark where a window stops short of the start or end of the source.
        var prefix = start > 0 ? "…" : "";
        var suffix = end < source.Length ? "…" : "";
        return prefix + CollapseWhitespace(source[start..end]) + suffix;
    }

    /// <summary>
    /// The spans around each match, padded by a little context on both sides and merged where they touch —
    /// a match inside a span already shown is not shown again.
    /// </summary>
    internal static IEnumerable<(int Start, int End)> Windows(string source, IReadOnlyList<string> terms)
    {
        // Each span runs from the hit minus the context to the hit's end plus the context, clamped
        // to the bounds of the source.
        var spans = new List<(int Start, int End)>();
        foreach (var term in terms)
        {
            // Ordinal and case-insensitive, matching the plain-text search without patterns that
            // the schema promises.
            var hit = source.IndexOf(term, StringComparison.OrdinalIgnoreCase);
            while (hit >= 0)
            {
                spans.Add((
                    Math.Max(0, hit - SearchContextCharacters),
                    Math.Min(source.Length, hit + term.Length + SearchContextCharacters)
                ));
                // Searching resumes after the whole match, so overlapping occurrences are not
                // found. For example, "aa" in "aaaa" is found twice, not three times.
                hit = source.IndexOf(term, hit + term.Length, StringComparison.OrdinalIgnoreCase);
            }
        }

        // Tuples sort by Start and then by End, which the single merge pass below depends on.
        spans.Sort();
        (int Start, int End)? merged = null;
        foreach (var span in spans)
        {
            // Spans that overlap or touch are merged. Example: hits at 100 and 300 of a
            // 5-character term give (0,255) and (150,455), which merge into (0,455).
            if (merged is { } current && span.Start <= current.End)
            {
                merged = (current.Start, Math.Max(current.End, span.End));
                continue;
            }

            if (merged is not null)
            {
                yield return merged.Value;
            }

            merged = span;
        }

        if (merged is not null)
        {
            yield return merged.Value;
        }
    }

    /// <summary>
    /// Cuts at the configured length and says how much was dropped, so the agent can narrow the
    /// read instead of trusting a partial result.
    /// </summary>
    private ToolResult Limit(string text) => text.Length <= _maxCharacters
        ? text
        : string.Concat(
            text.AsSpan(0, _maxCharacters),
            string.Create(
                CultureInfo.InvariantCulture,
                $"\n\n[Cut after {_maxCharacters} of {text.Length} characters. " +
                $"Narrow the read with 'role' and 'name' or a 'selector' to see the rest.]"
            )
        );

    /// <summary>
    /// Collapses each whitespace run to one space and drops leading and trailing whitespace, so
    /// source indentation and newlines do not fill snippets.
    /// </summary>
    private static string CollapseWhitespace(string text)
    {
        var builder = new StringBuilder(text.Length);
        var pending = false;
        foreach (var character in text)
        {
            if (char.IsWhiteSpace(character)) { pending = true; continue; }
            if (pending && builder.Length > 0) { builder.Append(' '); }
            pending = false;
            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The order of the patterns matters: role with selector is matched before role alone. The last
    /// case is reached only with a selector and no role.
    /// </summary>
    private static string Describe(WebElementScope? scope) => scope switch
    {
        null => "the page",
        { Role: { } role, Selector: { } selector } => $"role '{role}'{NamePart(scope)} inside '{selector}'",
        { Role: { } role } => $"role '{role}'{NamePart(scope)}",
        _ => $"selector '{scope.Selector}'",
    };

    private static string NamePart(WebElementScope scope) =>
        scope.Name is { } name ? $" named '{name}'" : "";

    private static string? Argument(JsonObject input, string key)
    {
        return input[key] is JsonValue value
               && value.TryGetValue<string>(out var text)
               && !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;
    }

    /// <summary>
    /// Accepts either an array or a single string for 'query'. Non-string items are dropped.
    /// </summary>
    private static string[] Terms(JsonObject input) => input["query"] switch
    {
        JsonArray nodes => nodes
            .Select(node => node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : "")
            .Where(term => term.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray(),
        JsonValue value when value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) =>
            [text.Trim()],
        _ => [],
    };

    /// <summary>
    /// The setting's bounds come from the constants above, so the limit can never be below
    /// MinMaxCharacters or above MaxReadLimit.
    /// </summary>
    private sealed class Config
    {
        /// <summary>
        /// The Hint's figure of about 5,000 tokens follows from roughly four characters per token
        /// at the default of 20,000.
        /// </summary>
        [StoreToolConfigField(
            Label = "Max characters per read",
            Min = MinMaxCharacters,
            Max = MaxReadLimit,
            Hint =
                "Careful when raising this. Everything a read returns stays in the agent's context and is " +
                "paid again on every later step of the run: 20,000 characters are about 5,000 tokens. Large " +
                "reads make runs slower and more expensive and can push earlier steps out of the context. " +
                "Below the limit the agent narrows its reads to one part of the page instead."
        )]
        public int MaxCharacters { get; set; } = DefaultMaxCharacters;
    }
}
