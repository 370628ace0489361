namespace BridaVan.Shared;

/// <summary>
/// Configuration for the BridaVan requests that drive vision and action decisions.
/// Bind from the <c>BridaVan</c> configuration section.
/// </summary>
public sealed class BridaVanClientOptions
{
    /// <summary>The configuration section name this options class binds.</summary>
    public const string SectionName = "BridaVan";

    /// <summary>
    /// Base URL for the BridaVan workspaces API.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.Url]
    public string WorkspaceEndpoint { get; set; } = "https://workspaces.example";

    /// <summary>
    /// Base URL for the BridaVan inference proxy, used when the conversation
    /// provider is <see cref="ModelProvider.BridaVan"/>.
    /// </summary>
    [System.ComponentModel.DataAnnotations.Required]
    [System.ComponentModel.DataAnnotations.Url]
    public string InferenceEndpoint { get; set; } = "https://inference.example/";
}
