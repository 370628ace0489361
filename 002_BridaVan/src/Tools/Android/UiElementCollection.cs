using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BridaVan.Tools.Android;

/// <summary>
/// A read-only collection of UI elements extracted from an XML UI Automator dump.
/// </summary>
public sealed partial class UiElementCollection : IReadOnlyList<UiElement>
{
    /// <summary>
    /// Both markers are searched and the earliest hit wins, so an XML prolog is kept when present
    /// and a bare hierarchy root still works when it is not.
    /// </summary>
    private static readonly string[] XmlStartMarkers = new[] { "<?xml", "<hierarchy" };

    private readonly List<UiElement> _elements;

    /// <summary>Initializes a new <see cref="UiElementCollection"/> from an existing enumerable of elements.</summary>
    /// <param name="elements">The elements to include.</param>
    public UiElementCollection(IEnumerable<UiElement> elements)
    {
        // Copies the input once, so later changes to the source sequence do not show through this
        // collection.
        _elements = elements.ToList();
    }

    /// <inheritdoc />
    public int Count => _elements.Count;

    /// <inheritdoc />
    public UiElement this[int index] => _elements[index];

    /// <inheritdoc />
    public IEnumerator<UiElement> GetEnumerator()
    {
        return _elements.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>Returns the elements, one per line.</summary>
    /// <returns>The string representations of all elements joined by newlines.</returns>
    public override string ToString()
    {
        return string.Join("\n", _elements);
    }

    /// <summary>Builds a <see cref="UiElementCollection"/> by parsing a UI Automator XML dump.</summary>
    /// <param name="xmlContent">The raw XML content returned by the <c>uiautomator dump</c> command.</param>
    /// <returns>A collection of <see cref="UiElement"/> instances found in the dump.</returns>
    public static UiElementCollection BuildFromXmlDump(string xmlContent)
    {
        List<UiElement> elements = new();
        // Normalization can reduce banner-only or whitespace-only stdout to an empty string, which
        // is returned as an empty collection before any parse is tried.
        xmlContent = NormalizeDumpString(xmlContent);
        if (xmlContent.Length == 0)
        {
            return new UiElementCollection(elements);
        }

        XElement root;
        try
        {
            // A document with no root is turned into an XmlException so it takes the same
            // empty-result path as malformed output.
            root = XDocument.Parse(xmlContent).Root ?? throw new XmlException("No root element.");
        }
        catch (XmlException)
        {
            // Some devices return non-XML stdout (e.g. an error message).
            // Treat that as an empty hierarchy instead of failing the caller.
            return new UiElementCollection(elements);
        }

        // Elements are collected in document order, parent before children, so indexes follow a
        // depth-first walk of the dump.
        Collect(root, elements);
        return new UiElementCollection(elements);
    }

    private static void Collect(XElement node, List<UiElement> elements)
    {
        // Nodes that FromXmlElement rejects are skipped, but their children are still visited.
        UiElement? element = UiElement.FromXmlElement(node);
        if (element is not null)
        {
            elements.Add(element);
        }

        foreach (XElement child in node.Elements())
        {
            Collect(child, elements);
        }
    }

    /// <summary>
    /// Some <c>uiautomator dump</c> invocations emit a banner before the actual XML or
    /// trailing bytes after the closing hierarchy tag. Build a clean XML string from stdout by:
    /// <list type="number">
    ///   <item>Removing a leading UTF-8 BOM.</item>
    ///   <item>Slicing from the first XML start marker.</item>
    ///   <item>Trimming everything after the closing <c>&lt;/hierarchy&gt;</c> tag.</item>
    ///   <item>Stripping control characters other than tab and newline (those would otherwise
    ///         cause <see cref="XmlException"/> on parse).</item>
    ///   <item>Escaping bare ampersands.</item>
    /// </list>
    /// </summary>
    internal static string NormalizeDumpString(string raw)
    {
        // Drop any BOM before the prolog marker.
        raw = raw.Trim().TrimStart('\uFEFF');

        // Find the first XML prolog (uiautomator may emit one) or the hierarchy root.
        List<int> markers = XmlStartMarkers
            .Select(marker => raw.IndexOf(marker, StringComparison.Ordinal))
            .Where(index => index >= 0)
            .ToList();
        // With no marker found the text is left as is, and the parse below decides whether it is
        // usable.
        if (markers.Count > 0)
        {
            raw = raw[markers.Min()..];
        }

        // LastIndexOf keeps nested or repeated content up to the final closing tag; anything after
        // it, such as a trailing status line, is cut off.
        int end = raw.LastIndexOf("</hierarchy>", StringComparison.Ordinal);
        if (end >= 0)
        {
            // Example: for "<hierarchy/>...</hierarchy>done" with end at 15, the slice runs to 27
            // and drops "done".
            raw = raw[..(end + "</hierarchy>".Length)];
        }

        // Strip control characters below 0x20 except tab and newline. The dump's binary
        // attributes can occasionally surface such bytes mid-stream, which would otherwise
        // make XDocument.Parse fail.
        StringBuilder builder = new(raw.Length);
        foreach (char c in raw)
        {
            // Carriage return is below 0x20 and is dropped too, so CRLF line endings become LF.
            if (c is '\t' or '\n' || c >= 0x20)
            {
                builder.Append(c);
            }
        }

        // Replace bare ampersands (not legal entity / numeric char-ref starts) with &amp;.
        return InvalidAmpersandPattern().Replace(builder.ToString(), "&amp;");
    }

    /// <summary>
    /// Only the five predefined XML entities and numeric references count as valid; any other
    /// "&amp;", including named HTML entities such as "&amp;nbsp;", becomes "&amp;amp;".
    /// </summary>
    [GeneratedRegex(@"&(?!(?:amp|lt|gt|apos|quot|#\d+|#x[0-9a-fA-F]+);)")]
    private static partial Regex InvalidAmpersandPattern();
}
