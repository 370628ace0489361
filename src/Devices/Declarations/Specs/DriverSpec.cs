namespace BridaVan.Devices.Declarations.Specs;

/// <summary>
/// The driver half of a run: a <c>Driver</c>-perspective specimen spec to open a
/// session under, drive it, and close it.
/// </summary>
public abstract record DriverSpec : Spec
{
    /// <summary>Creates a spec of the driver family.</summary>
    protected DriverSpec() : base(SpecFamily.Driver)
    {
    }

    /// <summary>
    /// The driver's prompt fragment for the run's summary, when it has one; the base
    /// contributes nothing.
    /// </summary>
    public virtual string? PromptSummary() => null;

    /// <summary>
    /// The display this driver claims for the run regardless of who launches it;
    /// <c>null</c> when it claims none.
    /// </summary>
    public virtual int? FixedDisplay => null;
}
