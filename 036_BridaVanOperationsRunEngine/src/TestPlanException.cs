namespace BridaVan.Operations.Run.Engine;

/// <summary>
///     Thrown when a test plan YAML file is malformed or cannot be parsed.
/// </summary>
public sealed class TestPlanException : Exception
{
    /// <summary>
    /// Pass the underlying failure as inner; null leaves InnerException null.
    /// </summary>
    public TestPlanException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
