namespace BridaVan.Devices.Declarations.Setup;

/// <summary>
/// Readings of an <see cref="ISetup"/>, in one place.
/// </summary>
public static class SetupExtensions
{
    /// <summary>
    /// Whether the setup is running one of the offered operations right now.
    /// </summary>
    public static bool IsBusy(this ISetup setup) => setup.Status is SetupStatus.Busy;
}
