using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BridaVan.Tools.Android;

/// <summary>A node from the UI Automator dump, parsed to structured fields.</summary>
public sealed partial record UiElement
{
    /// <summary>
    /// Caches the Center result; a null cached here stays null, and a with-copy carries the cached
    /// value even if Bounds changes.
    /// </summary>
    private (int X, int Y)? _center;
    private bool _centerComputed;

    /// <summary>Compares the parsed fields only; the cached center is not part of equality.</summary>
    public bool Equals(UiElement? other) =>
        other is not null
        && Text == other.Text
        && ResourceId == other.ResourceId
        && ContentDesc == other.ContentDesc
        && ClassName == other.ClassName
        && Bounds == other.Bounds
        && Clickable == other.Clickable
        && Enabled == other.Enabled
        && Package == other.Package;

    /// <summary>Hashes the same fields that <see cref="Equals(UiElement?)"/> compares.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(Text, ResourceId, ContentDesc, ClassName, Bounds, Clickable, Enabled, Package);

    /// <summary>Visible text content of the element, used for display and matching.</summary>
    public string Text { get; init; } = "";

    /// <summary>Android resource ID assigned to the element by developers.</summary>
    public string ResourceId { get; init; } = "";

    /// <summary>Accessibility label applied to the element, used as fallback display.</summary>
    public string ContentDesc { get; init; } = "";

    /// <summary>Android widget class name identifying the element type.</summary>
    public string ClassName { get; init; } = "";

    /// <summary>Bounding rectangle expressed as a serialized coordinate string of the form [left,top][right,bottom].</summary>
    public string Bounds { get; init; } = "";

    /// <summary>Indicates whether the element responds to tap interactions.</summary>
    public bool Clickable { get; init; }

    /// <summary>Indicates whether the element is currently interactive.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Android application package that owns this element.</summary>
    public string Package { get; init; } = "";

    /// <summary>Gets the center coordinate of the element's bounds, or <c>null</c> when absent or unparseable.</summary>
    public (int X, int Y)? Center
    {
        get
        {
            if (_centerComputed)
            {
                return _center;
            }

            // Set before parsing so a failed match is cached too and Bounds is never re-parsed.
            _centerComputed = true;
            Match match = BoundsPattern().Match(Bounds);
            if (!match.Success)
            {
                return null;
            }

            // Digit runs too large for int make int.Parse throw.
            int left = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int top = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            int right = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
            int bottom = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            // Integer division truncates: "[0,100][201,300]" gives (100, 200).
            _center = ((left + right) / 2, (top + bottom) / 2);
            return _center;
        }
    }

    /// <summary>
    /// Overrides the parsed center; Bounds is not read again afterwards.
    /// </summary>
    public void SetCenter((int X, int Y) center)
    {
        _centerComputed = true;
        _center = center;
    }

    /// <summary>Formats the element as a compact pipe-separated string for listing.</summary>
    public override string ToString()
    {
        // bool formats as "True" or "False" here.
        List<string> parts = [$"clickable={Clickable}"];
        (int X, int Y)? center = Center;
        if (center is { } pos)
        {
            parts.Add($"center=(x={pos.X}, y={pos.Y})");
        }

        if (Text.Length > 0)
        {
            parts.Add("text=\"" + Text + "\"");
        }
        if (ResourceId.Length > 0)
        {
            parts.Add("resource-id=\"" + ResourceId + "\"");
        }
        if (ContentDesc.Length > 0)
        {
            parts.Add("content-desc=\"" + ContentDesc + "\"");
        }
        if (ClassName.Length > 0)
        {
            // Keeps only the last dotted segment: "android.widget.Button" becomes "Button".
            string[] components = ClassName.Split('.');
            parts.Add("class=" + components[^1]);
        }

        return string.Join(" | ", parts);
    }

    internal static UiElement? FromXmlElement(XElement node)
    {
        // Nodes without usable bounds yield null so they can be skipped.
        string bounds = (node.Attribute("bounds")?.Value ?? "").Trim();
        if (bounds.Length == 0)
        {
            return null;
        }

        // Only the exact lowercase "true" counts; a missing enabled attribute means enabled.
        return new UiElement
        {
            Text = node.Attribute("text")?.Value ?? "",
            ResourceId = node.Attribute("resource-id")?.Value ?? "",
            ContentDesc = node.Attribute("content-desc")?.Value ?? "",
            ClassName = node.Attribute("class")?.Value ?? "",
            Bounds = bounds,
            Clickable = (node.Attribute("clickable")?.Value ?? "false") == "true",
            Enabled = (node.Attribute("enabled")?.Value ?? "true") == "true",
            Package = node.Attribute("package")?.Value ?? "",
        };
    }

    /// <summary>
    /// Anchored only at the start, so trailing text is ignored; negative coordinates do not match.
    /// </summary>
    [GeneratedRegex(@"^\[(\d+),(\d+)\]\[(\d+),(\d+)\]")]
    private static partial Regex BoundsPattern();
}
