namespace BridaVan.Devices.DeviceCenter.Components.ProfileEditors;

using System.Text;

/// <summary>
/// Derives a default AVD / simulator name from the friendly name — always the editable
/// initial value, never the saved source of truth.
/// </summary>
public static class ProfileNaming
{
    /// <summary>Lowercase, alphanumeric runs joined by single hyphens (trimmed).</summary>
    public static string Slugify(string name)
    {
        var sb = new StringBuilder((name ?? "").Length);
        var sep = false; // true right after we emitted (or skipped) a separator run
        foreach (var c in (name ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(c);
                sep = false;
            }
            else if (!sep)
            {
                sb.Append('-');
                sep = true;
            }
        }

        // Trim removes hyphens left by leading or trailing separator runs, so "  My Phone 2! "
        // gives "my-phone-2".
        return sb.ToString().Trim('-');
    }

    public static string DeriveAvdName(string name)
    {
        var slug = Slugify(name);
        // A name with no letters or digits, such as "!!", slugifies to empty and gets this fixed
        // fallback.
        return slug.Length == 0 ? "bridavan-android" : "bridavan-" + slug;
    }

    public static string DeriveSimName(string name)
    {
        var slug = Slugify(name);
        return slug.Length == 0 ? "bridavan-ios" : "bridavan-" + slug;
    }
}
