namespace BridaVan.Shared;

/// <summary>
/// Binary byte-unit divisors shared by every formatter that turns a raw byte count
/// (or bytes-per-second) into a human-readable KB/MB/GB string. Keeping the divisors
/// in one place keeps the formatters in exact agreement instead of each carrying
/// its own copy of <c>1024.0</c> / <c>1024.0 * 1024.0</c>.
/// </summary>
public static class ByteUnits {
    /// <summary>Bytes per kibibyte (KiB, a.k.a. "KB" in binary units).</summary>
    public const long BytesPerKilobyte = 1024L;

    /// <summary>Bytes per mebibyte (MiB, a.k.a. "MB" in binary units).</summary>
    public const long BytesPerMegabyte = 1024L * 1024L;
}
