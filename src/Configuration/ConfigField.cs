using System.Text.Json;
using System.Text.Json.Nodes;
using JsonValueKind = System.Text.Json.JsonValueKind;

namespace BridaVan.Configuration;

/// <summary>
/// One setting BridaVan understands, described once against the configuration document.
/// The value readers, the templates, the version conversions and the tooling all state
/// a setting here, and nowhere else. A row names a setting by the place it lives or a
/// pattern for the places it can stand for.
/// </summary>
public sealed record ConfigField
{
    /// <summary>What stands in a path for a name that is not fixed.</summary>
    public const string AnyName = "*";

    /// <summary>What stands in for the value of a setting that must not show it.</summary>
    public const string Mask = "********";

    /// <summary>
    /// The generic numeric readers, behind the short ways of saying a number of a type. Each parses
    /// the text as spoken and answers a value of its own type, as the invariant culture writes it
    /// back; a text that is no such a number is turned down with what the number is.
    /// </summary>
    private static readonly Dictionary<Type, TextParser> Parsers = new()
    {
        [typeof(bool)] = new(TextParsers.Bool, "must be true or false"),
        [typeof(int)] = new(TextParsers.Int, "must be a whole number"),
        [typeof(long)] = new(TextParsers.Long, "must be a whole number"),
        [typeof(double)] = new(TextParsers.Double, "must be a number such as 0.75"),
        [typeof(decimal)] = new(TextParsers.Decimal, "must be a number such as 12.50"),
        [typeof(TimeSpan)] = new(TextParsers.Duration, "must be a duration such as 30s, 5m, 2h or 00:00:30"),
        [typeof(DateTimeOffset)] = new(TextParsers.Time, "must be a time such as 2026-11-04T10:00:00Z"),
        [typeof(Guid)] = new(TextParsers.Guid, "must be a GUID"),
        [typeof(Uri)] = new(TextParsers.Uri, "must be an absolute URL such as https://host:443"),
    };

    /// <summary>
    /// Where the setting lives, a period apart per level, a name standing where one
    /// does not fix a place, so <c>elements.*.locator</c> is one row for every name
    /// there may be.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>The path cut at its periods, for a walk that need not untie it.</summary>
    public required IReadOnlyList<string> Segments { get; init; }

    /// <summary>The place this setting belongs to, the heading it is listed under.</summary>
    public required string Section { get; init; }

    /// <summary>The type the value is, as the settings read it.</summary>
    public required Type ValueType { get; init; }

    /// <summary>What the setting is for, as the people who set it would say it.</summary>
    public string? Description { get; init; }

    /// <summary>True for a setting whose value must stay hidden. Its value is never printed.</summary>
    public bool Secret { get; init; }

    /// <summary>True for a setting a person may write, false for one BridaVan records.</summary>
    public bool Editable { get; init; } = true;

    /// <summary>True for a setting only a person sets, which cannot hold a reference.</summary>
    public bool Explicit { get; init; }

    /// <summary>True for a setting whose value is a host, a host is not a path.</summary>
    public bool Host { get; init; }

    /// <summary>True for a setting a reference can stand in as its text, as opposed to a secret or a host.</summary>
    public bool TakesReferences => !Secret && !Host && !Explicit && Editable;

    /// <summary>True when the document must carry this setting.</summary>
    public bool Required { get; init; }

    /// <summary>
    /// The values the setting named by the last of <see cref="Conditions"/> must hold for
    /// a required setting to be required, or null when it is required wherever it is active.
    /// </summary>
    public IReadOnlyList<string>? RequiredIn { get; init; }

    /// <summary>Whether a configuration document must carry this setting.</summary>
    public bool IsRequiredIn(JsonObject root)
    {
        if (!Required || !IsActiveIn(root))
        {
            return false;
        }

        // A setting with RequiredIn but no conditions has nothing to compare against, so it is
        // required wherever it is active.
        if (RequiredIn is null || Conditions.Count == 0)
        {
            return true;
        }

        // Only the last condition's setting is compared with RequiredIn, and only as a string, so
        // a non-string value there never makes the setting required. The comparison is
        // case-sensitive, unlike ParseChoice.
        return JsonPath.Get(root, Conditions[^1].GetSegments()) is JsonValue value
            && value.TryGetValue<string>(out var kind)
            && RequiredIn.Contains(kind, StringComparer.Ordinal);
    }

    /// <summary>The conditions under which the setting is required, as text, or empty for none.</summary>
    public string RequiredWhen()
    {
        if (Conditions.Count == 0)
        {
            return "";
        }

        if (RequiredIn is null)
        {
            return string.Join(" and ", Conditions);
        }

        // The last condition is rewritten to read as the RequiredIn values, the first as its value
        // and the rest as alternatives. This assumes RequiredIn holds at least one entry.
        var last = Conditions[^1] with
        {
            Value = RequiredIn[0],
            Others = [.. RequiredIn.Skip(1)],
        };

        IReadOnlyList<ConfigCondition> parts = [.. Conditions.SkipLast(1), last];
        return string.Join(" and ", parts);
    }

    /// <summary>
    /// The conditions under which the setting applies, each the value another setting
    /// must hold; all of them must hold.
    /// </summary>
    public required IReadOnlyList<ConfigCondition> Conditions { get; init; }

    /// <summary>
    /// True for a setting whose value does not move while a session is running and
    /// only takes after BridaVan has started again.
    /// </summary>
    public bool AppliesAfterRestart { get; init; }

    /// <summary>True for the setting whose value decides which other settings apply.</summary>
    public bool Discriminator { get; init; }

    /// <summary>The environment variables that stand for this setting, the one for the setting's own name first.</summary>
    public required IReadOnlyList<string> EnvironmentVariables { get; init; }

    /// <summary>The application setting this setting maps onto, or null for none.</summary>
    public string? AppSetting { get; init; }

    /// <summary>The texts a setting may hold, matched regardless of case, or empty for any text.</summary>
    public required IReadOnlyList<string> AllowedValues { get; init; }

    /// <summary>What the setting is taken to be until a value says otherwise, null when BridaVan has none to offer.</summary>
    public JsonNode? Default { get; init; }

    /// <summary>
    /// The smallest the value may be, as the text every setter and getter takes and answers,
    /// such as <c>1s</c> or <c>640</c>, or null for none there is.
    /// </summary>
    public string? Minimum { get; init; }

    /// <summary>The largest the value may be, in the same text as <see cref="Minimum"/>, or null for none there is.</summary>
    public string? Maximum { get; init; }

    /// <summary>The fewest characters a text value may run to, or null for none there is.</summary>
    public int? MinLength { get; init; }

    /// <summary>The most characters a text value may run to, or null for none there is.</summary>
    public int? MaxLength { get; init; }

    /// <summary>A regular expression every text value must match as a whole, or null for no pattern there is.</summary>
    public string? Pattern { get; init; }

    /// <summary>Texts in which <c>*</c> stands for the name, replaced by it once the row is bound to one.</summary>
    public IReadOnlyList<string>? ReplaceUnit { get; init; }

    /// <summary>
    /// Where the name of the thing this setting belongs to stands, in <see cref="Path"/>,
    /// when the path speaks of one of those things, <c>elements.*.locator</c> naming its
    /// thing where <c>runtime.development.defaultop</c> names none, or null for both.
    /// </summary>
    public int? NameAt { get; init; }

    /// <summary>True when <see cref="Path"/> speaks of a thing by the name of one, instead of naming the place it lives.</summary>
    public bool IsTemplate => NameAt is { } index && Segments[index] == AnyName;

    /// <summary>The name of the one thing this setting is bound to, or null for a template or a setting that belongs to none.</summary>
    public string? Name => NameAt is { } index && !IsTemplate ? Segments[index] : null;

    /// <summary>The path as it is shown, with the place a name no word fits stands where the name goes.</summary>
    public string DisplayPath => IsTemplate ? Path.Replace(AnyName, "<name>", StringComparison.Ordinal) : Path;

    /// <summary>
    /// The <see cref="SchemaScan.VariableOf"/> pattern of the variables the name may
    /// stand for in them, or null for a setting whose name is fixed, which contributes
    /// nothing to a pattern of its own.
    /// </summary>
    public string? VariablePattern =>
        IsTemplate && NameAt is { } at
            ? SchemaScan.VariableOf(Segments.Select((s, i) => i == at ? "<name>" : s))
            : null;

    /// <summary>
    /// The segments up to the name in <see cref="Path"/>, the map a walk through what
    /// holds the settings about each one lets it be found under, or none for a
    /// setting whose name is not in <see cref="Path"/>.
    /// </summary>
    public IReadOnlyList<string> GetMapSegments() =>
        NameAt is { } at ? Segments.Take(at).ToList() : [];

    /// <summary>The row this one is for the thing <paramref name="name"/> belongs to, one whose name no word fits.</summary>
    internal ConfigField Bind(string name)
    {
        // A row whose path has no "*" at NameAt is already bound, or belongs to no thing, so it is
        // returned unchanged.
        if (!IsTemplate || NameAt is not { } at)
        {
            return this;
        }

        // A copy of the segments is taken so that the template row's own Segments stay as they
        // are.
        var segments = Segments.ToArray();
        segments[at] = name;

        return this with
        {
            Path = string.Join('.', segments),
            Segments = segments,
            ReplaceUnit = ReplaceUnit?.Select(s => s == AnyName ? name : s).ToList(),
            EnvironmentVariables = new[] { SchemaScan.VariableOf(segments) },
            Conditions = Conditions
                .Select(c => c with
                {
                    Path = c.Path.Replace(".*.", "." + name + ".", StringComparison.Ordinal),
                })
                .ToList(),
        };
    }

    /// <summary>
    /// One row for each name found under the map in any of the documents, in ordinal
    /// order, and the row itself for a setting whose name is not in its path.
    /// </summary>
    public IEnumerable<ConfigField> ExpandIn(params IEnumerable<JsonObject?> roots)
    {
        if (!IsTemplate)
        {
            return [this];
        }

        var map = GetMapSegments();
        // Names are gathered from every document, and a null document or a missing map is skipped.
        // Duplicates across documents give one row, and ordinal ordering keeps the output stable
        // whatever the order of the documents.
        var names = roots
            .SelectMany(root => root is not null && JsonPath.Get(root, map) is JsonObject scope
                ? scope.Select(n => n.Key)
                : [])
            .Where(SchemaScan.IsName)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal);

        return names.Select(Bind);
    }

    /// <summary>
    /// Whether every one of <see cref="Conditions"/> holds in a configuration document,
    /// true when a setting carries none.
    /// </summary>
    public bool IsActiveIn(JsonObject root) =>
        Conditions.All(c => c.HoldsIn(root));

    /// <summary>The value a configuration file must carry for this setting, from what is asked of it, or null for the value taken without one.</summary>
    public JsonNode? Parse(string raw, string origin)
    {
        // A recorded setting is refused before anything else is looked at, even when the text is
        // empty or holds a reference.
        if (!Editable)
        {
            throw new ConfigValueInvalidException(Path, origin, "is recorded by BridaVan and cannot be set");
        }

        // A secret never takes a reference, so its text goes through ParseLiteral before the
        // reference check. A mark in a secret is stored escaped instead of being refused.
        if (Secret)
        {
            return ParseLiteral(raw, origin);
        }

        var text = raw.Trim();

        // An empty or all-whitespace text means "take the value used without one", so it answers
        // null instead of an empty string.
        if (text.Length == 0)
        {
            return null;
        }

        // A text holding a reference is stored exactly as written, without typed parsing. A
        // setting of type int can therefore hold "${PORT}" until the reference is resolved.
        if (ConfigReference.Contains(text))
        {
            CheckReferences(text, origin);
            return JsonValue.Create(text);
        }

        return ParseValue(text, origin);
    }

    /// <summary>
    /// The same as <see cref="Parse"/> with nothing to stand in: a text setting keeps
    /// any reference marks as literal text, escaped.
    /// </summary>
    public JsonNode? ParseLiteral(string raw, string origin)
    {
        var text = raw.Trim();

        if (text.Length == 0)
        {
            return null;
        }

        // Only a text setting can carry a mark as literal text. For any other type the text falls
        // through to ParseValue and is turned down there as not being a number, duration and so
        // on.
        if (ConfigReference.Contains(text) && ValueType == typeof(string))
        {
            return JsonValue.Create(ConfigReference.Escape(text));
        }

        return ParseValue(text, origin);
    }

    /// <summary>
    /// Says whether a configuration file may put a mark standing for a value here at all,
    /// turning down what may not and saying down which it may.
    /// </summary>
    public void CheckReferences(string text, string origin)
    {
        if (!ConfigReference.Contains(text))
        {
            return;
        }

        if (!TakesReferences)
        {
            throw new ConfigValueInvalidException(Path, origin, NoReferenceReason());
        }

        // Every reference in the text must name an environment variable. One bad name turns down
        // the whole value.
        foreach (var part in ConfigReference.Split(text, Path))
        {
            if (part.Reference is { } name && !ConfigReference.IsVariableName(name))
            {
                throw new ConfigValueInvalidException(Path, origin,
                    "refers to ${" + name + "}, but a reference names an environment variable such as ${AIRGAP_URL}");
            }
        }
    }

    /// <summary>Why the mark above is turned down, in a form that names a setting as it is written rather than how it is kept.</summary>
    private string NoReferenceReason() =>
        Secret ? "is a secret and cannot hold a reference"
        : Host ? "names a host and cannot hold a reference"
        : Explicit ? "is only set by a person and cannot hold a reference"
        : "is recorded by BridaVan and cannot hold a reference";

    /// <summary>The scalar named by the text it was written as, whatever the place says of how a scalar is shaped.</summary>
    internal JsonNode ParseValue(string text, string origin)
    {
        // A nullable type is read as its underlying type, so int? uses the int reader.
        var type = Nullable.GetUnderlyingType(ValueType) ?? ValueType;

        // An allowed-values list wins over the typed reader, except for bool, which keeps its own
        // true/false parser whatever list it carries.
        if (AllowedValues.Count > 0 && type != typeof(bool))
        {
            return ParseChoice(text, origin);
        }

        if (Parsers.TryGetValue(type, out var parser))
        {
            return parser.Parse(text) ?? throw new ConfigValueInvalidException(Path, origin, parser.Reason);
        }

        if (type == typeof(string))
        {
            return JsonValue.Create(text);
        }

        // Supports decides which types reach this point. A type it accepts with no reader here, an
        // enum without AllowedValues being one, ends up at this throw.
        throw new NotSupportedException($"A setting of type {type.Name} cannot be parsed from text.");
    }

    /// <summary>The text the setting is said by, whichever way it was said, such as <c>silent</c> for the <c>Silent</c> a document writes.</summary>
    private JsonNode ParseChoice(string text, string origin)
    {
        // The answer is the spelling in AllowedValues, not the spelling that was typed. "SILENT"
        // is stored as "silent" when the list holds "silent".
        var match =
            AllowedValues.FirstOrDefault(v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase))
            ?? throw new ConfigValueInvalidException(
                Path,
                origin,
                "must be one of " + string.Join(", ", AllowedValues));

        return JsonValue.Create(match);
    }

    /// <summary>True for a setting whose value can be read from a line of text, false for one whose value is an object, a collection or a shape with no text to say.</summary>
    internal static bool Supports(Type propertyType)
    {
        var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

        // Enums are accepted here even though no reader in Parsers handles them. Their text
        // reaches ParseValue only through AllowedValues.
        return type.IsEnum
            || type == typeof(string)
            || Parsers.ContainsKey(type);
    }

    /// <summary>What records the setting shows, whatever it is, so the value of a secret is never printed.</summary>
    public string? Show(JsonNode? value)
    {
        if (value is null)
        {
            return null;
        }

        // A secret shows the mask whenever it has any value, so its length is not shown either. A
        // null value still answers null.
        if (Secret)
        {
            return Mask;
        }

        // Strings are shown without JSON quotes, while numbers and other values are shown as their
        // JSON text.
        return value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : value.ToJsonString();
    }

    /// <summary>A reader for one type of value and the reason given when a text is no such value.</summary>
    private sealed record TextParser(Func<string, JsonNode?> Parse, string Reason);
}
