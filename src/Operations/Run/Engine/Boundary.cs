namespace BridaVan.Operations.Run.Engine;

public static class Boundary
{
    public static bool Tolerates(Exception ex) =>
        ex is not (OperationCanceledException or OutOfMemoryException);
}
