using System.Buffers.Binary;

namespace BridaVan.Tools.BridaVanController;

internal static partial class ExecutableFormat
{
    /// <summary>
    /// The first four bytes of the file read big-endian (as the magics above are written), or null
    /// for a file shorter than that.
    /// </summary>
    private static uint? ReadMagic(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> magic = stackalloc byte[4];
        return stream.ReadAtLeast(magic, 4, throwOnEndOfStream: false) == 4
            ? BinaryPrimitives.ReadUInt32BigEndian(magic)
            : null;
    }
}
