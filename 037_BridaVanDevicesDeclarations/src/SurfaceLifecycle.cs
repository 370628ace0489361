namespace BridaVan.Devices.Declarations;

/// <summary>Whether a surface can be reacquired or only exists during one target run.</summary>
public enum SurfaceLifecycle
{
    /// <summary>
    /// Reusable surfaces can be leased again, while RunScoped ones end with their run.
    /// </summary>
    Reusable,
    RunScoped
}
