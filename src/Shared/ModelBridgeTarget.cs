namespace BridaVan.Shared;

/// <summary>Which kind of provider a model bridge configures.</summary>
public enum ModelBridgeTarget
{
    /// <summary>An air-gapped provider.</summary>
    AirGap = 0,

    /// <summary>An Azure provider.</summary>
    Azure = 1,

    /// <summary>Any other provider.</summary>
    Other = 2,

    /// <summary>A Vertex provider.</summary>
    Vertex = 3,
}
