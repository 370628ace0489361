namespace BridaVan.Devices.Setup.Ios;

/// <summary>
/// Resolves <c>xcrun</c>.
/// </summary>
/// <remarks>
/// Apple's ships at <c>/usr/bin/xcrun</c>; this resolves any other <c>xcrun</c> anywhere on the
/// PATH, so a host where the Xcode tree is not at that path still works.
/// </remarks>
public static class Xcrun
{
    private const string Tool = "xcrun";

    public static string? Resolve()
    {
        // The system path is taken first, before any PATH entry, even one listed earlier.
        if (File.Exists("/usr/bin/xcrun"))
        {
            return "/usr/bin/xcrun";
        }

        // A missing PATH becomes an empty string, and its one empty entry is skipped below; empty
        // entries are kept by the split and filtered by the whitespace check.
        var pathEntries = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.None);

        foreach (var entry in pathEntries)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            // A permissions slip on one entry must not stop the resolve.
            try
            {
                // Path.Combine can throw ArgumentException on a malformed entry, and File.Exists
                // is guarded in case it throws on an odd entry; either way that entry is skipped.
                if (File.Exists(Path.Combine(entry, Tool)))
                {
                    return Path.Combine(entry, Tool);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException)
            {
            }
        }

        return null;
    }
}
