using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BridaVan.Operations.Run.Engine.Reporting;

/// <summary>
///     Rewrites Chromium PDF internal links so that they open the page itself.
/// </summary>
/// <remarks>
///     Chromium writes every <c>#anchor</c> href as a <em>name</em> destination, <c>/Dest /name</c>,
///     declared in the dictionary that the catalog's <c>/Dests</c> points at. Each such <c>/Dest</c>
///     argument is rewritten in place to its dictionary target, <c>/Dest [ … ]</c>.
///     <para>
///     Every edit moves every offset that follows it, so the cross-reference rows, the table itself
///     and <c>startxref</c> are moved by the sum of the edits before them. An unfamiliar layout means
///     the input changed; the PDF is returned unchanged.
///     </para>
/// </remarks>
internal static partial class PdfDestinations
{
	private const int OffsetWidth = 10;

	private const string OffsetGroup = "offset";

	public static byte[] Resolve(byte[] pdf)
	{
		// Latin-1 maps each byte to one char and back, so string indices equal byte offsets and
		// the bytes survive the round trip.
		var text = Encoding.Latin1.GetString(pdf);
		var destinations = Destinations(text);
		if (destinations is null || destinations.Count <= 0) return pdf;

		// Matches come in ascending order, which the splice loop below relies on. Links to names
		// missing from the dictionary stay as they are.
		var edits = LinkDest().Matches(text)
			.Where(m => destinations.ContainsKey(m.Groups["name"].Value))
			.Select(m => (Offset: m.Index, Length: m.Length,
				Replacement: "/Dest " + destinations[m.Groups["name"].Value]))
			.ToList();
		if (edits.Count == 0 || StartXref().Match(text) is not { Success: true } xref) return pdf;

		var edited = new StringBuilder(text.Length + edits.Count * OffsetWidth);
		var at = 0;
		foreach (var (offset, length, replacement) in edits)
		{
			edited.Append(text, at, offset - at).Append(replacement);
			at = offset + length;
		}

		edited.Append(text, at, text.Length - at);
		var oldXref = int.Parse(xref.Groups[OffsetGroup].Value, CultureInfo.InvariantCulture);
		var rebuilt = MoveOffsets(edited.ToString(), edits, oldXref);
		return rebuilt is null ? pdf : Encoding.Latin1.GetBytes(rebuilt);
	}

	/// <summary>
	///     The dictionary the catalog's <c>/Dests</c> points at, from each name to its destination array.
	/// </summary>
	private static Dictionary<string, string>? Destinations(string text)
	{
		if (CatalogDests().Match(text) is not { Success: true } catalog) return null;

		var header = catalog.Groups["obj"].Value + " 0 obj";
		// The leading newline keeps "12 0 obj" from matching inside "112 0 obj".
		var start = text.IndexOf("\n" + header, StringComparison.Ordinal);
		if (start < 0) return null;

		var end = text.IndexOf("endobj", start, StringComparison.Ordinal);
		return NamedArray().Matches(text[start..end])
			.ToDictionary(m => m.Groups["name"].Value, m => m.Groups["dest"].Value, StringComparer.Ordinal);
	}

	/// <summary>
	///     Each edit changes the length of the text by a known amount, so every offset after it moves
	///     by the sum of the edits written before it.
	/// </summary>
	private static string? MoveOffsets(string text, List<(int Offset, int Length, string Replacement)> edits,
		int oldXref)
	{
		// The table itself moved by the edits before it.
		var oldTable = oldXref + edits.Sum(e => e.Offset < oldXref ? e.Replacement.Length - e.Length : 0);
		// The table must begin exactly where the edits moved it. Otherwise the layout is
		// unfamiliar.
		if (XrefTable().Match(text, oldTable) is not { Success: true } table || table.Index != oldTable)
			return null;

		// Only in-use "n" rows hold byte offsets, so free "f" rows are left untouched. Padding
		// back to ten digits keeps the table's length.
		var moved = XrefEntry().Replace(table.Value, m =>
		{
			var offset = int.Parse(m.Groups[OffsetGroup].Value, CultureInfo.InvariantCulture);
			// An entry moves by the growth of every edit before it: an edit at 500 turning 10
			// characters into 30 moves an object at 900 to 920 and leaves one at 400 where it is.
			var shift = edits.Sum(e => e.Offset < offset ? e.Replacement.Length - e.Length : 0);
			return (offset + shift).ToString(CultureInfo.InvariantCulture).PadLeft(OffsetWidth, '0') +
				m.Groups["rest"].Value;
		});

		var result = text[..table.Index] + moved + text[(table.Index + table.Length)..];
		// startxref now points at the moved table.
		var reference = StartXref().Match(result);
		// The new startxref value may have a different digit count, and only %%EOF follows it.
		return result[..reference.Groups[OffsetGroup].Index] + oldTable.ToString(CultureInfo.InvariantCulture) +
			result[(reference.Groups[OffsetGroup].Index + reference.Groups[OffsetGroup].Length)..];
	}

	[GeneratedRegex(@"/Type\s*/Catalog[^>]*?/Dests\s+(?<obj>\d+)\s+0\s+R", RegexOptions.None, 5000)]
	private static partial Regex CatalogDests();

	[GeneratedRegex(@"/(?<name>[^\s/\[\]<>()]+)\s*(?<dest>\[[^\]]*\])", RegexOptions.None, 5000)]
	private static partial Regex NamedArray();

	[GeneratedRegex(@"/Dest\s*/(?<name>[^\s/\[\]<>()]+)", RegexOptions.None, 5000)]
	private static partial Regex LinkDest();

	[GeneratedRegex(@"xref\s*\n\d+ \d+\s*\n(?:\d{10} \d{5} [nf]\s*\n)+", RegexOptions.None, 5000)]
	private static partial Regex XrefTable();

	[GeneratedRegex(@"(?<offset>\d{10})(?<rest> \d{5} n)", RegexOptions.None, 5000)]
	private static partial Regex XrefEntry();

	[GeneratedRegex(@"startxref\s*\n(?<offset>\d+)\s*\n%%EOF\s*$", RegexOptions.None, 5000)]
	private static partial Regex StartXref();
}
