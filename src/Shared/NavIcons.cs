namespace BridaVan.Shared;

/// <summary>
/// The one icon each shared workflow screen wears in the home window's left navigation. Named
/// here because the home window lowercases the name and resolves it against the vendored Lucide
/// icon set: naming the icon at the call site would let one screen drift onto another's glyph,
/// and a name the set lacks resolves to nothing at all.
/// </summary>
public static class NavIcons
{
    /// <summary>
    /// Each value must be a Lucide icon name in lowercase form; a name missing from the vendored
    /// set shows no icon, and two screens sharing one value look alike.
    /// </summary>
    public const string Tests = "folder-tree";
    public const string TestPlans = "list-todo";
    public const string Runs = "circle-play";
    public const string Dashboard = "bar-chart-3";
    public const string Extending = "puzzle";
}
