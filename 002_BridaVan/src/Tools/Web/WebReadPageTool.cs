using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// Reads the current web page as text, without a screenshot.
/// </summary>
public sealed class WebReadPageTool : WebBaseTool
{
    /// <summary>
    /// The name of the tool.
    /// </summary>
    public const string ToolName = "read_page";

    /// <summary>
    /// The default maximum number of characters returned.
    /// </summary>
    public const int DefaultMaxCharacters = 20_000;

    /// <summary>
    /// The smallest maximum number of characters a read is taken over as.
    /// </summary>
    /// <remarks>
    /// Below this a read is too short to be about the page at all.
    /// </remarks>
    public const int MinMaxCharacters = 1_000;

    /// <summary>
    /// The most places a search reports in full.
    /// </summary>
    /// <remarks>
    /// A single page source easily contains hundreds of mentions of a common term such as
    /// <c>order</c>; reporting them all would hide the handful that identify the value.
    /// </remarks>
    public const int MaxSearchHits = 20;

    /// <summary>
    /// The characters of a page kept either side of a search hit.
    /// </summary>
    /// <remarks>
    /// Enough to show the name a value is stored under, but not the rest of the line it sits on:
    /// a page source is mostly inline script, and the line a hit is on can be a long way from one.
    /// </remarks>
    public const int SearchContextCharacters = 150;

    /// <summary>
    /// Reads the page's accessibility structure.
    /// </summary>
    private const string ModeStructure = "structure";

    /// <summary>
    /// Reads the page's rendered text.
    /// </summary>
    private const string ModeText = "text";

    /// <summary>
    /// Searches the page's HTML source.
    /// </summary>
    private const string ModeSearch = "search";

    /// <summary>
    /// Upper bound applied by Limit to every result this tool returns; the constructor keeps it at
    /// MinMaxCharacters or more.
    /// </summary>
    private readonly int _maxCharacters;

    /// <summary>
    /// The tool's description, worded for a language model.
    /// </summary>
    public const string ToolDescription =
        "Read the current web page as text instead of looking at it. Use it to check exact " +
        "values (a field's value, a price, a table cell, an ID) and to find elements that are " +
        "small, low-contrast or outside the visible area. Screenshots still show what the user " +
        "sees: when a test is about what is visible, confirm it with a screenshot. " +
        "Modes: 'structure' returns the accessibility tree as YAML (roles, names, values, " +
        "states; hidden elements are left out) — start here. 'text' returns the rendered " +
        "text. 'search' searches the page's HTML source, including script and JSON data a " +
        "user never sees, for 'query' and returns each match with its surroundings — use it " +
        "for values the page holds but does not show, such as an order ID. " +
        "Narrow any mode to part of the page with 'role' (and 'name') as the structure shows " +
        "them, or with a CSS 'selector'. Long results are cut; narrow the read when one is.";

    /// <summary>
    /// Creates a new <see cref="WebReadPageTool"/> instance.
    /// </summary>
    /// <param name="agentOs">The web operating system.</param>
    /// <param name="maxCharacters">The maximum number of characters to return.</param>
    public WebReadPageTool(IWebAgentOs agentOs, int maxCharacters = DefaultMaxCharacters)
        : base(ToolName, ToolDescription, agentOs, CreateInputSchema())
    {
        // A smaller limit would cut every read down to a fragment that says nothing about the
        // page, so it is refused at construction rather than clamped.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxCharacters, MinMaxCharacters);
        _maxCharacters = maxCharacters;
        // Reading the page changes nothing in it, so the same input gives the same result until
        // the page itself changes.
        IsCacheable = true;
    }

    /// <summary>
    /// Creates the tool's input schema.
    /// </summary>
    public static JsonObject CreateInputSchema() => new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject
        {
            ["mode"] = new JsonObject
            {
                ["type"] = "string",
                ["enum"] = new JsonArray(ModeStructure, ModeText, ModeSearch),
                ["description"] =
                    "'structure' for the accessibility tree, 'text' for the rendered text, 'search' to search the HTML source for 'query'."
            },
            ["role"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] = "Read only elements with this ARIA role, as the structure shows " +
                    "it, e.g. 'table', 'form', 'textbox', 'heading', 'dialog'."
            },
            ["name"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] =
                    "With 'role': only elements whose accessible name contains this text (case-insensitive), e.g. 'Order summary'."
            },
            ["selector"] = new JsonObject
            {
                ["type"] = "string",
                ["description"] =
                    "Read only elements matching this CSS selector, e.g. '#checkout' or 'script#pageValue'. With 'role', the role's elements inside them."
            },
            ["query"] = new JsonObject
            {
                ["type"] = "array",
                ["items"] = new JsonObject { ["type"] = "string" },
                ["description"] =
                    "For 'search': one or more terms, any of which counts as a match (case-insensitive, plain text, no patterns). Give the spellings a page may use, e.g. ['orderid', 'order_id', 'Bestellnummer']."
            }
        },
        ["required"] = new JsonArray("mode")
    };

    /// <inheritdoc />
    public override async ValueTask<BridaVan.Tools.Computer.ToolResult> InvokeAsync(
        JsonObject input,
        CancellationToken cancellationToken = default)
    {
        // Argument trims each value and turns blank ones into null, so a model sending an empty
        // role or selector is treated as if it gave none.
        string? mode = Argument(input, "mode");
        string? role = Argument(input, "role");
        string? name = Argument(input, "name");
        string? selector = Argument(input, "selector");

        // A name only filters elements of a role; with no role it would have nothing to narrow, so
        // the call is refused instead of quietly reading the whole page.
        if (name is not null && role is null)
        {
            return ToolResult.Error(
                "'name' narrows a 'role'; give the role too, e.g. role 'table' with name 'Order summary'.");
        }

        // A null scope means the whole page; any role or selector builds a scope, and a name only
        // ever travels with a role.
        WebElementScope? scope = role is null && selector is null
            ? null
            : new WebElementScope(role, name, selector);

        try
        {
            return mode switch
            {
                ModeStructure => await ReadAsync(WebPageContent.Structure, scope, cancellationToken)
                    .ConfigureAwait(false),
                ModeText => await ReadAsync(WebPageContent.Text, scope, cancellationToken)
                    .ConfigureAwait(false),
                ModeSearch => await SearchAsync(Terms(input), scope, cancellationToken).ConfigureAwait(false),
                _ => ToolResult.Error("'mode' must be 'structure', 'text' or 'search'.")
            };
        }
        catch (AgentOsException exception)
        {
            // Failures of the page layer go back to the model as a tool error it can read and
            // react to; other exceptions are not caught here.
            return ToolResult.Error(exception.Message);
        }
    }

    /// <summary>
    /// Reads the page in one of the two written forms.
    /// </summary>
    private async Task<BridaVan.Tools.Computer.ToolResult> ReadAsync(
        WebPageContent content,
        WebElementScope? scope,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> results = await AgentOs.ReadPageAsync(content, scope, cancellationToken)
            .ConfigureAwait(false);

        // An empty list means the scope matched nothing, which differs from a match with no
        // content handled below.
        if (results.Count == 0)
        {
            return ToolResult.Error("Nothing on the page matches " + Describe(scope) +
                ". Read the structure without role and selector to see the roles and names the page has.");
        }

        StringBuilder builder = new();
        if (results.Count == 1)
        {
            builder.Append(results[0]);
        }
        else
        {
            // When the count reaches 100 this note is added; it tells the model that more elements
            // may exist than were read.
            if (results.Count >= 100)
            {
                builder.Append(CultureInfo.InvariantCulture,
                    $"At least {results.Count} elements match {Describe(scope)}; only the first {results.Count} are read.\n\n");
            }

            // Each element is numbered, e.g. "[Element 2 of 3]", so the model can tell where one
            // match ends and the next begins.
            for (int index = 0; index < results.Count; index++)
            {
                builder
                    .Append(CultureInfo.InvariantCulture, $"[Element {index + 1} of {results.Count}]\n")
                    .Append(results[index])
                    .Append("\n\n");
            }
        }

        // TrimEnd drops the trailing blank lines after the last element, and lets whitespace-only
        // content count as empty below.
        string text = builder.ToString().TrimEnd();

        // Matched elements with no text or structure get a plain message rather than an empty
        // string.
        return text.Length == 0
            ? (ToolResult)((scope is null ? "The page" : "The matched part of the page") +
                " has no " + (content == WebPageContent.Text ? ModeText : "readable structure") + ".")
            : Limit(text);
    }

    /// <summary>
    /// Finds where any of the given terms appears in the page source, with the text around it.
    /// </summary>
    /// <remarks>
    /// The source is what <see cref="WebPageContent.Html"/> returns, so it holds values a test never sees on screen.
    /// </remarks>
    private async Task<BridaVan.Tools.Computer.ToolResult> SearchAsync(
        string[] terms,
        WebElementScope? scope,
        CancellationToken cancellationToken)
    {
        // Terms has already removed blank and duplicate entries, so an empty array means no usable
        // query was given.
        if (terms.Length == 0)
        {
            return ToolResult.Error("'search' needs 'query': one or more terms to look for, e.g. ['orderid', 'order_id'].");
        }

        IReadOnlyList<string> sources = await AgentOs.ReadPageAsync(WebPageContent.Html, scope, cancellationToken)
            .ConfigureAwait(false);

        string where = scope is null ? "the page source" : "the source of " + Describe(scope);
        string looked = string.Join(", ", terms.Select(term => "'" + term + "'"));

        // Checked after the source read so that a scope matching nothing is reported as an error,
        // not as "no match".
        if (sources.Count == 0)
        {
            return ToolResult.Error("Nothing on the page matches " + Describe(scope) +
                ", so there was no source to search.");
        }

        List<string> hits = [];
        int total = 0;

        foreach (string source in sources)
        {
            // Windows yields merged windows, so one place where several terms sit close together
            // counts once in total.
            foreach ((int found, int end) in Windows(source, terms))
            {
                total++;
                // Counting carries on past the cap so that the header reports the real number of
                // places, not just those shown.
                if (hits.Count >= MaxSearchHits)
                {
                    continue;
                }

                // The text around the hit, collapsed onto one line.
                string before = found > 0 ? "…" : "";
                // Ellipses mark that the excerpt was cut at that side; a window reaching the start
                // or end of the source gets none.
                string after = end < source.Length ? "…" : "";
                string excerpt = before + CollapseWhitespace(source[found..end]) + after;
                hits.Add(excerpt);
            }
        }

        if (total == 0)
        {
            return $"No match for {looked} in {where}. Try other spellings, or read the structure: " +
                "the value may be shown under another name, or load later.";
        }

        StringBuilder builder = new();
        builder.Append(CultureInfo.InvariantCulture, $"{total} place(s) in {where} match {looked}");
        // With 30 places and 20 shown, the header says "30 place(s) ... the first 20 shown" and
        // suggests narrowing.
        builder.Append(total > hits.Count ? $", the first {hits.Count} shown. Use a more specific term or a " +
            "selector to see others.\n" : ":\n");

        for (int index = 0; index < hits.Count; index++)
        {
            builder.Append(CultureInfo.InvariantCulture, $"\n[{index + 1}] ").Append(hits[index]).Append('\n');
        }

        return Limit(builder.ToString().TrimEnd());
    }

    /// <summary>
    /// The (start, end) window of text a hit is cut down to: the match with up to <see cref="SearchContextCharacters"/>
    /// characters either side, for each of its occurrences. Overlapping windows are returned once.
    /// </summary>
    /// <remarks>
    /// Cutting to a window rather than keeping the whole source is what makes a hit usable: a match in a
    /// page's script is a name followed by minified JavaScript that runs on for kilobytes, and the name
    /// is all anyone came for.
    /// </remarks>
    internal static IEnumerable<(int Start, int End)> Windows(string source, IReadOnlyList<string> terms)
    {
        // Each entry is a match widened by SearchContextCharacters either side and clamped to the
        // source; with 150, a 7-character match at index 100 gives (0, 257).
        List<(int Start, int End)> found = [];

        foreach (string term in terms)
        {
            // The next search starts after the end of the current match, so overlapping
            // occurrences of one term, such as "aa" in "aaa", are found once.
            for (int index = source.IndexOf(term, StringComparison.OrdinalIgnoreCase);
                 index >= 0;
                 index = source.IndexOf(term, index + term.Length, StringComparison.OrdinalIgnoreCase))
            {
                found.Add((Math.Max(0, index - SearchContextCharacters),
                    Math.Min(source.Length, index + term.Length + SearchContextCharacters)));
            }
        }

        // Tuples sort by start, then end, which the merge below relies on to join windows in one
        // pass.
        found.Sort();

        (int Start, int End)? window = null;

        foreach ((int start, int end) in found)
        {
            // A window starting at or before the current end overlaps or touches it, so both
            // become one window; (0, 257) and (200, 400) give (0, 400).
            if (window is { } current && start <= current.End)
            {
                window = (current.Start, Math.Max(current.End, end));
            }
            else
            {
                if (window is { } current2)
                {
                    yield return current2;
                }

                window = (start, end);
            }
        }

        // The last open window is still pending after the loop and has to be returned here.
        if (window is { } last)
        {
            yield return last;
        }
    }

    /// <summary>
    /// Cuts a result to the length this tool was configured with, saying so if it did.
    /// </summary>
    private ToolResult Limit(string text) => text.Length <= _maxCharacters
        ? text
        : text[.._maxCharacters] + "\n\n[Cut after " + _maxCharacters + " of " + text.Length +
            " characters. Narrow the read with 'role' and 'name' or a 'selector' to see the rest.]";

    /// <summary>
    /// Collapses runs of whitespace, including newlines, to single spaces.
    /// </summary>
    /// <remarks>
    /// Source windows come from somewhere other than the page's layout, so indentation is repeated on
    /// every line. Keeping that only spends the reader's budget.
    /// </remarks>
    private static string CollapseWhitespace(string text)
    {
        // Runs of whitespace become single spaces; leading and trailing whitespace is dropped
        // because a space is only written before a later non-space character.
        StringBuilder builder = new(text.Length);
        bool pending = false;

        foreach (char character in text)
        {
            if (char.IsWhiteSpace(character))
            {
                pending = true;
                continue;
            }

            // The builder check keeps whitespace at the start of a window from becoming a leading
            // space.
            if (pending && builder.Length > 0)
            {
                builder.Append(' ');
            }

            pending = false;
            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Describes a scope for messages.
    /// </summary>
    private static string Describe(WebElementScope? scope)
    {
        if (scope is null)
        {
            return "the page";
        }

        if (scope.Role is not null)
        {
            string role = scope.Role;

            return scope.Selector is not null
                ? $"role '{role}'{NamePart(scope)} inside '{scope.Selector}'"
                : $"role '{role}'{NamePart(scope)}";
        }

        // Reached only with a selector and no role, since a scope is built only when one of the
        // two is set.
        return "selector '" + scope.Selector + "'";
    }

    /// <summary>
    /// The name part of a scope's description.
    /// </summary>
    private static string NamePart(WebElementScope scope) =>
        scope.Name is null ? "" : " named '" + scope.Name + "'";

    /// <summary>
    /// Reads a string argument, or <c>null</c> when it is absent.
    /// </summary>
    private static string? Argument(JsonObject input, string key) =>
        input[key] is JsonValue value && value.TryGetValue<string>(out string? text) &&
        !string.IsNullOrWhiteSpace(text)
            ? text.Trim()
            : null;

    /// <summary>
    /// Reads the search terms: <c>query</c>, as one term or a list of them, blanks removed.
    /// </summary>
    /// <remarks>
    /// A model that gets one term wrong gets nothing back, so it asks for several spellings at once;
    /// a single string is still accepted, for a model that tried that first.
    /// </remarks>
    private static string[] Terms(JsonObject input)
    {
        JsonNode? node = input["query"];

        if (node is JsonArray array)
        {
            return array
                .Select(node => node is JsonValue value && value.TryGetValue<string>(out string? text)
                    ? text.Trim()
                    : "")
                .Where(term => term.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        // A single string is taken as one term; anything else, including numbers or a blank
        // string, gives no terms.
        return node is JsonValue single && single.TryGetValue<string>(out string? query) && !string.IsNullOrWhiteSpace(query)
            ? [query.Trim()]
            : [];
    }
}
