namespace BridaVan.DesignSystem;

/// <summary>A link in the page sidebar.</summary>
/// <param name="Blurb">Short noun phrase under the label. Keeps the link from
/// reading as a bare noun in a list that mostly holds nouns. Skip a group's
/// entries entirely when none of them needs one.</param>
/// <param name="External">Open in a new tab, with an external-link marker.</param>
/// <param name="Attention">Mark the current page, with a dot, so it is easy to
/// find on the page when the sidebar is long.</param>
public sealed record SectionLink(
    string Label,
    string Url,
    string? Icon = null,
    string? Blurb = null,
    bool External = false,
    bool Attention = false,
    bool Beta = false);
