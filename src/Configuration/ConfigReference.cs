using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BridaVan.Configuration;

/// <summary>
/// The text's own resolution: every value it carries, with the references it spells put where
/// configuration expects them.
/// </summary>
internal static class ConfigReference
{
    /// <summary>
    /// "$${" is the escape for a literal "${"; it must be checked before "${" because it contains
    /// it.
    /// </summary>
    const string Open = "${", Escaped = "$${";
    const char Close = '}';

    // Whether the text still spells a reference once the escaped ones are gone.
    public static bool Contains(string text)
        => text.Replace(Escaped, string.Empty, StringComparison.Ordinal)
            .Contains(Open, StringComparison.Ordinal);

    /// <summary>
    /// Escaping then Split round-trips: "a${b}" becomes "a$${b}", which splits back to the literal
    /// "a${b}".
    /// </summary>
    public static string Escape(string text) => text.Replace(Open, Escaped, StringComparison.Ordinal);

    /// <summary>
    /// Whether the text spells anything that could be a reference at all, escaped or not.
    /// </summary>
    public static bool IsSpelledWithReference(string text) => text.Contains(Open, StringComparison.Ordinal);

    /// <summary>
    /// A reference's name: letters, digits and underscores, not beginning with a digit. Not
    /// empty: a hole with nothing in it is no reference at all.
    /// </summary>
    public static bool IsVariableName(string name)
        => name.Length > 0 && !char.IsAsciiDigit(name[0]) && name.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');

    /// <summary>
    /// The parts a value's text is made of: its own characters in runs, and the references the
    /// spelling put apart. An escaped one contributes its literal; a hole that is opened but
    /// not closed is a reference that is not finished, which nothing should read as its end -
    /// it is a configuration's mistake, and names itself as one.
    /// </summary>
    public static IReadOnlyList<Part> Split(string text, string path)
    {
        var parts = new List<Part>();
        var run = new StringBuilder();
        for (var i = 0; i < text.Length;)
        {
            // Checked first at each position, so "$${x}" gives the literal "${x}" and never a
            // reference.
            if (string.CompareOrdinal(text, i, Escaped, 0, Escaped.Length) == 0)
            {
                // An escaped reference stays in the run as the literal text it escapes.
                run.Append(Open);
                i += Escaped.Length;
                continue;
            }
            if (string.CompareOrdinal(text, i, Open, 0, Open.Length) != 0)
            {
                // Any other character rides with the run as it is.
                run.Append(text[i]);
                i++;
                continue;
            }

            // The hole closes at the first brace after it: a reference's name never holds one.
            var end = text.IndexOf(Close, i + Open.Length);
            // An unclosed hole stops the whole split, so no partial parts are returned.
            if (end < 0) throw Invalid(path, "has a reference that is not closed: " + text[i..]);

            if (run.Length > 0)
            {
                parts.Add(new Part(run.ToString(), null));
                run.Clear();
            }
            // The name is trimmed but not checked here; "${ }" gives an empty reference, which
            // IsVariableName rejects.
            parts.Add(new Part(null, text[(i + Open.Length)..end].Trim()));
            i = end + 1;
        }
        // Adjacent literal characters merge into one run, so literal and reference parts alternate
        // and there is never an empty literal part.
        if (run.Length > 0) parts.Add(new Part(run.ToString(), null));
        return parts;
    }

    public static ConfigInvalidException Invalid(string path, string reason)
        => new([new ConfigError(path, reason)]);

    // A run of literal text, or the name of a reference.
    public sealed record Part
    {
        public Part(string? Literal, string? Reference)
        {
            this.Literal = Literal;
            this.Reference = Reference;
        }

        public string? Literal { get; init; }
        public string? Reference { get; init; }
        public void Deconstruct(out string? Literal, out string? Reference)
        {
            Literal = this.Literal;
            Reference = this.Reference;
        }
    }
}
