namespace BridaVan.Tools.Web;

/// <summary>
/// Which part of the page a read lists — either a region role, or a selector that names a
/// specific element instead.
/// </summary>
/// <param name="Role">
/// The region role to scope to.
/// </param>
/// <param name="Name">
/// The specific occurrence of that role when the page leaves the role ambiguous.
/// </param>
/// <param name="Selector">
/// A raw selector.
/// </param>
public sealed record WebElementScope(
    string Role = null,
    string Name = null,
    string Selector = null);
