using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace BridaVan.Tools.Android;

/// <summary>
/// A single UI element as reported by the Android UI Automator dump.
/// </summary>
public sealed partial record UiElement
{
    /// <summary>
    /// The centre is the mean of the two edges on each axis.
    /// </summary>
    private const int EdgesPerAxis = 2;
    private (int X, int Y)? _center;
    private bool _centerComputed;

    /// <summary>Element label (may be null).</summary>
    public string? Text { get; init; }

    /// <summary>Resource identifier (may be null).</summary>
    public string? ResourceId { get; init; }

    /// <summary>Content description (may be null).</summary>
    public string? ContentDesc { get; init; }

    /// <summary>The element's (view) class name (may be null).</summary>
    public string? ClassName { get; init; }

    private string _bounds = "";

    /// <summary>Bounds in the format <c>[x1,y1][x2,y2]</c>.</summary>
    public string Bounds
    {
        get => _bounds;
        init
        {
            _bounds = value;
            _centerComputed = false;
            _center = null;
        }
    }

    /// <summary>Indicates whether the element can be clicked.</summary>
    public bool Clickable { get; init; }

    /// <summary>Indicates whether the element is enabled.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The package the element belongs to (may be null).</summary>
    public string? Package { get; init; }

    /// <summary>
    /// The center of the element's <see cref="Bounds"/> as an <c>(x, y)</c> tuple,
    /// or <c>null</c> if the bounds can't be parsed. Parses <see cref="Bounds"/>
    /// lazily on first access and caches the result.
    /// </summary>
    public (int X, int Y)? Center
    {
        get
        {
            // The flag is set before parsing, so a failed parse is cached as well: later reads
            // return null without matching again.
            if (_centerComputed) return _center;
            _centerComputed = true;
            var match = BoundsPattern().Match(Bounds);
            if (!match.Success) return null;

            // \d+ accepts any number of digits, so a coordinate beyond int range throws
            // OverflowException here. The flag is already set, so later reads return null.
            int x1 = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int y1 = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int x2 = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            int y2 = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            // Integer division truncates: [0,0][100,50] gives (50,25), and [0,0][3,3] gives (1,1).
            _center = ((x1 + x2) / EdgesPerAxis, (y1 + y2) / EdgesPerAxis);
            return _center;
        }
    }

    /// <summary>
    /// Overrides the element's center bounds, replacing the internal
    /// bounds-derived value computed from <see cref="Bounds"/>.
    /// </summary>
    public void SetCenter((int X, int Y) center)
    {
        // Marking the centre as computed means Center returns this value and never parses Bounds
        // afterwards.
        _centerComputed = true;
        _center = center;
    }

    /// <inheritdoc/>
    public bool Equals(UiElement? other) =>
        other is not null
        && Text == other.Text
        && ResourceId == other.ResourceId
        && ContentDesc == other.ContentDesc
        && ClassName == other.ClassName
        && Bounds == other.Bounds
        && Clickable == other.Clickable
        && Enabled == other.Enabled
        && Package == other.Package
        && Center == other.Center;

    /// <inheritdoc/>
    public override int GetHashCode() =>
        HashCode.Combine(Text, ResourceId, ContentDesc, ClassName, Bounds, Clickable, Enabled, Package);

    /// <inheritdoc/>
    public override string ToString()
    {
        List<string> parts =
        [
            $"clickable={Clickable}",
        ];
        // Reading Center here parses and caches it, so the dump text and later taps use the same
        // centre.
        var centerValue = Center;
        if (centerValue is not null)
        {
            var center = centerValue.GetValueOrDefault();
            parts.Add($"center=(x={center.X}, y={center.Y})");
        }
        if (!string.IsNullOrEmpty(Text)) parts.Add($"text=\"{Text}\"");
        if (!string.IsNullOrEmpty(ResourceId)) parts.Add($"resource-id=\"{ResourceId}\"");
        if (!string.IsNullOrEmpty(ContentDesc)) parts.Add($"content-desc=\"{ContentDesc}\"");
        if (!string.IsNullOrEmpty(ClassName))
        {
            // "android.widget.Button" gives "Button". A name without dots is kept whole.
            string[] split = ClassName.Split('.');
            string shortName = split[^1];
            parts.Add($"class={shortName}");
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Builds a <see cref="UiElement"/> from an XML element node, or <c>null</c>
    /// if the node has no <c>bounds</c> attribute.
    /// </summary>
    internal static UiElement? FromXmlElement(XElement node)
    {
        // A node whose bounds are missing or only whitespace yields no element, but Collect still
        // visits its children.
        string bounds = ((string?)node.Attribute("bounds"))?.Trim() ?? "";
        if (bounds.Length == 0) return null;

        return new UiElement
        {
            Text = (string?)node.Attribute("text"),
            ResourceId = (string?)node.Attribute("resource-id"),
            ContentDesc = (string?)node.Attribute("content-desc"),
            ClassName = (string?)node.Attribute("class"),
            Bounds = bounds,
            Clickable = ((string?)node.Attribute("clickable")) == "true",
            Enabled = ((string?)node.Attribute("enabled") ?? "true") == "true",
            Package = (string?)node.Attribute("package"),
        };
    }

    // Bounds arrive as "[x1,y1][x2,y2]". The value is trimmed when read, so
    // the pattern is anchored at the start only.
    [GeneratedRegex(@"^\[(\d+),(\d+)\]\[(\d+),(\d+)\]")]
    private static partial Regex BoundsPattern();
}

/// <summary>
/// An immutable collection of <see cref="UiElement"/>s wrapping the dump results.
/// </summary>
public sealed partial class UiElementCollection : IReadOnlyList<UiElement>
{
    private readonly List<UiElement> _elements;

    /// <summary>
    /// Initializes a new instance with the given elements.
    /// </summary>
    /// <param name="elements">The UI elements to wrap.</param>
    public UiElementCollection(IEnumerable<UiElement> elements)
    {
        // The elements are copied, so later changes to the source sequence don't show through.
        _elements = [.. elements];
    }

    /// <inheritdoc/>
    public int Count => _elements.Count;

    /// <inheritdoc/>
    public UiElement this[int index] => _elements[index];

    /// <inheritdoc/>
    public IEnumerator<UiElement> GetEnumerator() => _elements.GetEnumerator();

    /// <inheritdoc/>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <inheritdoc/>
    public override string ToString() => string.Join("\n", _elements);

    /// <summary>
    /// Builds element objects from raw XML returned by uiautomator.
    /// </summary>
    /// <param name="xmlContent">The raw XML output of the uiautomator dump command.</param>
    /// <returns>Parsed <see cref="UiElement"/> objects.</returns>
    public static UiElementCollection BuildFromXmlDump(string xmlContent)
    {
        var elements = new List<UiElement>();
        xmlContent = NormalizeDumpString(xmlContent);
        // Input that is empty after normalizing gives an empty collection without parsing.
        if (xmlContent.Length == 0)
        {
            return new UiElementCollection(elements);
        }

        XElement root;
        try
        {
            // A missing root is thrown into the same catch, so it also gives an empty collection.
            root = XDocument.Parse(xmlContent).Root ?? throw new XmlException("No root element.");
        }
        catch (XmlException)
        {
            // An unparsable dump yields an empty collection rather than an error.
            return new UiElementCollection(elements);
        }

        // Pre-order and depth-first: a parent comes before its children, in document order.
        Collect(root, elements);
        return new UiElementCollection(elements);
    }

    private static void Collect(XElement node, List<UiElement> elements)
    {
        UiElement? element = UiElement.FromXmlElement(node);
        if (element is not null) elements.Add(element);

        foreach (XElement child in node.Elements())
        {
            Collect(child, elements);
        }
    }

    // Strips any non-XML prelude (e.g. "UI hierarchy dumped to: /sdcard/...",
    // from older uiautomator versions) and trailing stderr diagnostics so the
    // repair regexes and the XML parser see only the hierarchy.
    private static readonly string[] XmlStartMarkers = ["<?xml", "<hierarchy"];

    internal static string NormalizeDumpString(string raw)
    {
        // BOM stripping runs after the whitespace trim, so a BOM after leading whitespace is also
        // removed.
        raw = raw.Trim().TrimStart('\uFEFF');
        List<int> xmlStart = XmlStartMarkers
            .Select(marker => raw.IndexOf(marker, StringComparison.Ordinal))
            .Where(index => index >= 0)
            .ToList();
        if (xmlStart.Count > 0)
        {
            // The earliest marker wins, so an XML declaration before <hierarchy> is kept.
            raw = raw[xmlStart.Min()..];
        }
        // Everything after the last closing tag is dropped. Without that tag, the tail is kept as
        // is.
        int xmlEnd = raw.LastIndexOf("</hierarchy>", StringComparison.Ordinal);
        if (xmlEnd >= 0)
        {
            raw = raw[..(xmlEnd + "</hierarchy>".Length)];
        }
        var builder = new StringBuilder(raw.Length);
        // Control characters below space are dropped, except tab and newline. Carriage returns go
        // too.
        foreach (char character in raw.Where(character => character is '\t' or '\n' || character >= ' '))
        {
            builder.Append(character);
        }

        // "Tom & Jerry" becomes "Tom &amp; Jerry". Existing entities like "&amp;" or "&#38;" are
        // left alone.
        return InvalidAmpersandPattern().Replace(builder.ToString(), "&amp;");
    }

    // UI Automator attributes occasionally carry bare ampersands, which makes
    // the document invalid; escape them so the parse succeeds.
    [GeneratedRegex(@"&(?!(?:amp|lt|gt|apos|quot|#\d+|#x[0-9a-fA-F]+);)")]
    private static partial Regex InvalidAmpersandPattern();
}
