namespace BridaVan.Devices.Declarations.Run
{
    /// <summary>
    /// One display the machine reported: the id it is known by, its name if it has one, and
    /// its size.
    /// </summary>
    public sealed record DisplayFact(int Id, string Name, int Width, int Height);
}
