using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BridaVan.Tools.BridaVanController;

/// <summary>
/// Which files of a downloaded release are (or certainly are not) one of the platforms' executable
/// code. Only the start is read: every one of these headers lies there.
/// </summary>
internal static partial class ExecutableFormat
{
    /// <summary>
    /// Any path with this folder as a component is excluded from release scans and from the
    /// controller search.
    /// </summary>
    internal const string MacResourceFolder = "__MACOSX";

    /// <summary>
    /// Both byte orders are listed, so a match does not depend on the file's endianness.
    /// </summary>
    private static readonly uint[] MachOMagics =
    [
        0xfeedface, // Mach-O 32-bit
        0xfeedfacf, // Mach-O 64-bit
        0xcefaedfe, // Mach-O 32-bit, byte-swapped
        0xcffaedfe, // Mach-O 64-bit, byte-swapped
        0xcafebabe, // Mach-O universal
        0xbebafeca, // Mach-O universal, byte-swapped
        0xcafebabf, // Mach-O universal, 64 bit offsets
        0xbfbafeca, // Mach-O universal, 64 bit offsets, byte-swapped
    ];

    /// <summary>
    /// 64 bytes covers the DOS header, including e_lfanew at 60.
    /// </summary>
    private const int HeaderLength = 0x40 /* 64 */;

    /// <summary>IMAGE_DOS_HEADER.e_lfanew, read as a 32-bit integer.</summary>
    private const int PeOffsetField = 0x3c /* 60 */;

    private const int ElfMagic = 0x7f454c46; // 7F 45 4C 46 — \x7fELF

    /// <summary>
    /// Every file in a release, except the Mac resource forks.
    /// </summary>
    internal static IEnumerable<string> ReleaseFiles(string root)
    {
        // AppleDouble resource forks of a Mac application bundle sit under __MACOSX; they are not
        // code and stay out.
        return Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => !Path.GetRelativePath(root, f).Split(Path.DirectorySeparatorChar)
                .Contains(ExecutableFormat.MacResourceFolder));
    }

    internal static bool IsPe(string path)
    {
        using var stream = File.OpenRead(path);

        Span<byte> header = stackalloc byte[ExecutableFormat.HeaderLength];

        // Files shorter than 64 bytes, or not starting with "MZ", are not PE.
        if (stream.ReadAtLeast(header, ExecutableFormat.HeaderLength, throwOnEndOfStream: false)
            < ExecutableFormat.HeaderLength
            || header[0] != 0x4d || header[1] != 0x5a) // NOSONAR S1103: "MZ" — used by Windows for all executable files
        {
            return false;
        }

        var signatureOffset = BinaryPrimitives.ReadInt32LittleEndian(header[PeOffsetField..]);

        // A wrong or hostile offset means the file is not a PE image.
        if (signatureOffset is < 0 || signatureOffset > stream.Length - 4)
        {
            return false;
        }

        stream.Position = signatureOffset;

        Span<byte> signature = stackalloc byte[4];

        return stream.ReadAtLeast(signature, 4, throwOnEndOfStream: false) == 4
            && signature.SequenceEqual("PE\0\0"u8); // NOSONAR S1103: "PE" — 50 45 00 00, not an offset
    }

    /// <summary>
    /// A null magic, when ReadMagic returns none, yields false rather than an error.
    /// </summary>
    internal static bool IsMachO(string path) => ExecutableFormat.ReadMagic(path) is { } magic
        && ExecutableFormat.MachOMagics.Contains(magic);

    internal static bool IsElf(string path) => ExecutableFormat.ReadMagic(path) is ExecutableFormat.ElfMagic;
}
