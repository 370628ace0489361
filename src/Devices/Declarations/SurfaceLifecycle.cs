namespace BridaVan.Devices.Declarations;

/// <summary>Whether a surface can be reacquired or only exists during one target run.</summary>
public enum SurfaceLifecycle
{
    /// <summary>
    /// Reusable surfaces can be leased again, while RunScoped ones end with their run.
    /// </summary>
    Reusable,
    RunScoped,

    // The run engine names the two in its own words; each word below is the one above that it means.
    Persistent = Reusable,
    Engaged = RunScoped,
}
