using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace BridaVan.Desktop.Core;

/// <summary>
/// The macOS application bundle the process runs from.
/// </summary>
public static class AppBundle
{
    private const string BundleExtension = ".app";

    private const string VersionKey = "CFBundleVersion";

    /// <summary>
    /// Find a directory with <c>".app"</c> suffix at or above <paramref name="baseDirectory"/>.
    /// </summary>
    public static string? Find(string baseDirectory)
    {
        // Walks up through the parents until the root, whose Parent is null, so the nearest match
        // wins: ".../Foo.app/Contents/MacOS" gives ".../Foo.app".
        for (DirectoryInfo? directory = new(baseDirectory); directory != null; directory = directory.Parent)
        {
            if (directory.Name.EndsWith(BundleExtension, System.StringComparison.Ordinal))
            {
                return directory.FullName;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the CFBundleVersion in Contents/Info.plist, or null when the file is missing or
    /// unreadable or has no such key.
    /// </summary>
    public static string? ReadVersion(string bundle)
    {
        var plist = Path.Combine(bundle, "Contents", "Info.plist");

        if (!File.Exists(plist))
        {
            return null;
        }

        try
        {
            // In a plist a value is the sibling element right after its key.
            return XDocument.Load(plist)
                .Descendants("key")
                .FirstOrDefault(k => k.Value == VersionKey)?
                .ElementsAfterSelf()
                .FirstOrDefault()?.Value;
        }
        catch (Exception ex) when (ex is XmlException or IOException or UnauthorizedAccessException)
        {
            // An unreadable Info.plist is treated like one without a version.
            return null;
        }
    }
}
