using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BridaVan.Telemetry;

internal static partial class AnonymousId
{
    internal static string DefaultFilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ".bridavan",
        "ADK",
        "anonymous_id");

    private static readonly Lock CacheLock = new();
    private static string? s_cached;

    public static string Get()
    {
        lock (CacheLock)
        {
            // The first successful result is cached for the process, so later changes to the file
            // or device ID are not seen until restart.
            return s_cached ??= GetOrCreate(DefaultFilePath, DeviceId.GetHashedId());
        }
    }

    internal static string GetOrCreate(string filePath, string? hashedDeviceId)
    {
        var stored = ReadFromFile(filePath);
        // A stored value that is not a UUID4, such as hand-edited or truncated content, is
        // replaced rather than trusted.
        if (stored is not null && IsValidUuid4(stored))
        {
            return stored;
        }

        // With a hashed device ID the anonymous ID is reproducible on the same machine even if the
        // file is deleted; without one it is random.
        var id = hashedDeviceId is not null
            ? HashToUuid4(hashedDeviceId).ToLowerInvariant()
            : Guid.NewGuid().ToString();

        // A failed write is swallowed, so the returned ID may differ on the next process start
        // when no device ID is available.
        WriteToFile(filePath, id);
        return id;
    }

    internal static bool IsValidUuid4(string value) => Uuid4Regex().IsMatch(value);

    /// <summary>
    /// Deterministic UUID4-format GUID from SHA-256: takes the first 16 bytes of
    /// the hash and stamps the version (4) and RFC 4122 variant bits.
    /// </summary>
    internal static string HashToUuid4(string value)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(value))[..16];
        // Keeps the low nibble and sets the high nibble to 4, so byte 6 always starts with '4' in
        // hex, e.g. 0xA7 becomes 0x47.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x40);
        // Keeps the low six bits and sets the top two to 10, so byte 8 becomes 8, 9, a or b in
        // hex, matching the validation regex.
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexStringLower(hash);
        // 32 hex characters split 8-4-4-4-12.
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    private static string? ReadFromFile(string filePath)
    {
        try
        {
            return File.Exists(filePath)
                ? File.ReadAllText(filePath, Encoding.UTF8).Trim()
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void WriteToFile(string filePath, string anonymousId)
    {
        try
        {
            var directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(filePath, anonymousId, Encoding.UTF8);
        }
        catch (Exception)
        {
            // Best-effort persistence; callers fall back to the in-memory ID.
        }
    }

    [GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-4[0-9a-fA-F]{3}-[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}$")]
    private static partial Regex Uuid4Regex();
}
