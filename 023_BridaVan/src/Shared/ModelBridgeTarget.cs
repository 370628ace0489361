namespace BridaVan.Shared;

/// <summary>The model transfer targets, carried as a plain string by the app-data and database projects.</summary>
public enum ModelBridgeTarget
{
    /// <summary>An air-gapped deployment.</summary>
    AirGap,
    /// <summary>A deployment synchronised from Azure.</summary>
    Azure,
    /// <summary>Any other source.</summary>
    Other,
    /// <summary>A deployment synchronised from Vertex.</summary>
    Vertex
}
