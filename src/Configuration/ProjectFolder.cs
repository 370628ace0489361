namespace BridaVan.Configuration;

/// <summary>
/// A folder a project keeps its configuration in: the folder itself and its values for personal use.
/// </summary>
/// <param name="Root">The folder itself.</param>
public sealed record ProjectFolder(string Root)
{
    /// <summary>
    /// The folder's values for personal use.
    /// </summary>
    public IUserValues? UserValues { get; init; }
}
