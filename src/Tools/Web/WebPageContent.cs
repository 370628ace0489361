namespace BridaVan.Tools.Web;

/// <summary>
/// What to extract from a page for <see cref="WebOperatorV2.ReadAsync(WebPageContent, WebElementScope)"/>.
/// </summary>
public enum WebPageContent
{
    /// <summary>Element tag name + id/class/role/aria-label/href/src (and similar attributes when no id).</summary>
    Structure,
    /// <summary>Rendered text (innerText).</summary>
    Text,
    /// <summary>Outer HTML.</summary>
    Html,
}
