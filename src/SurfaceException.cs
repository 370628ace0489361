namespace BridaVan;

/// <summary>Raised when a surface or its coordinate mapping cannot do what was asked.</summary>
public class SurfaceException : BridaVanException
{
	/// <summary>
	/// Carries only a message, for failures with no underlying exception.
	/// </summary>
	public SurfaceException(string message) : base(message)
	{
	}

	/// <summary>
	/// Keeps the cause as InnerException, as CloseAsync does with the first disposal failure.
	/// </summary>
	public SurfaceException(string message, Exception innerException) : base(message, innerException)
	{
	}
}
