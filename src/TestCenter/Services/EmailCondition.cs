using System.Text.RegularExpressions;
using BridaVan.Operations.Run.Engine.Integrations.Email;

namespace BridaVan.TestCenter.Services;

/// <summary>
/// One condition of an email trigger rule: a single <see cref="EmailField"/> compared with an <see cref="EmailOperator"/>
/// against a free-text value.
/// </summary>
public sealed record EmailCondition(EmailField Field, EmailOperator Operator, string Value)
{
    /* '*' = run of characters, '?' = one character; the rest of the pattern is matched literally (escaped). */
    private const RegexOptions WildcardOptions = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking;

    public bool Matches(EmailMessage message)
    {
        // Unknown fields compare as the empty string, not null, so they don't take the
        // missing-field path.
        var field = Field switch
        {
            EmailField.From => message.From,
            EmailField.Subject => message.Subject,
            EmailField.Content => message.BodyText,
            _ => "",
        };

        return Apply(field, Value);
    }

    private bool Apply(string? field, string value)
    {
        if (field is null)
        {
            // For null fields, every operator except DoesNotContain is false, including Is with an
            // empty value.
            return Operator == EmailOperator.DoesNotContain; /* a missing field "doesn't contain" anything */
        }

        // Every plain operator is an ordinal, case-insensitive comparison. An empty value matches
        // for Contains, StartsWith and EndsWith, so DoesNotContain with an empty value never
        // matches.
        return Operator switch
        {
            EmailOperator.Contains => field.Contains(value, StringComparison.OrdinalIgnoreCase),
            EmailOperator.DoesNotContain => !field.Contains(value, StringComparison.OrdinalIgnoreCase),
            EmailOperator.Is => string.Equals(field, value, StringComparison.OrdinalIgnoreCase),
            EmailOperator.StartsWith => field.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            EmailOperator.EndsWith => field.EndsWith(value, StringComparison.OrdinalIgnoreCase),
            EmailOperator.Matches => Regex.IsMatch(field, WildcardToRegex(value), WildcardOptions),
            _ => false,
        };
    }

    /// <summary>
    /// Each character is escaped on its own, so regex metacharacters in the value stay literal. For
    /// example, "a.b*" becomes "^a\.b.*$".
    /// </summary>
    private static string WildcardToRegex(string pattern)
    {
        /* Map the wildcards to their regex equivalents and escape every other character. */
        var body = string.Concat(pattern.Select(c => c switch
        {
            '*' => ".*",
            '?' => ".",
            _ => Regex.Escape(c.ToString()),
        }));
        // Anchoring makes the pattern match the whole field, not a substring. A pattern of "*"
        // matches anything, including the empty string.
        return "^" + body + "$";
    }
}

/// <summary>
/// A rule set: a <see cref="MatchCombinator"/> applied to a list of <see cref="EmailCondition"/>s. No conditions means
/// "match everything" – the <see cref="EmailTrigger"/> nests a second <see cref="EmailMatchRule"/> for an
/// "Except these emails matching" block, so both rule sets are a single one of these.
/// </summary>
public sealed record EmailMatchRule(MatchCombinator Combinator, IReadOnlyList<EmailCondition> Conditions)
{
    public static EmailMatchRule Empty { get; } = new(MatchCombinator.All, []);

    /// <summary>
    /// An empty list matches every message, whatever the combinator is. An empty exclusion rule
    /// would therefore exclude everything, unless the caller checks for conditions first.
    /// </summary>
    public bool Matches(EmailMessage message) => Conditions.Count == 0
        ? true
        : Combinator == MatchCombinator.All
            ? Conditions.All(c => c.Matches(message))
            : Conditions.Any(c => c.Matches(message));
}
