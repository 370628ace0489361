namespace BridaVan.Operations.Run.Engine;

/// <summary>The test plan could not be read as YAML; the wrapped exception says why.</summary>
public sealed class TestPlanException(string message, Exception? inner = null) : Exception(message, inner);
