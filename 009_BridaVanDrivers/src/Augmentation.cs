namespace BridaVan.Drivers;

public abstract class Augmentation
{
    public abstract bool Applies(IReadOnlyList<Driver> drivers);
    /// <summary>
    /// Returns extra tools built from the whole driver list, not per driver.
    /// </summary>
    public abstract IReadOnlyList<DriverTool> Augment(IReadOnlyList<Driver> drivers);
}
