namespace BridaVan.Shared;

public static class ByteUnits
{
	/// <summary>
	/// Binary units: 1 megabyte here is 1024 × 1024 bytes.
	/// </summary>
	public const long BytesPerKilobyte = 1024L;
	public const long BytesPerMegabyte = 1048576L;
}
