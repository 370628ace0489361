using System.Text;

namespace BridaVan.DeviceCenter.Components.ProfileEditors;

/// <summary>
/// Deterministic naming for auto-created platform resources: "BridaVan Pixel 7 API
/// 34" → AVD "bridavan-pixel-7-api-34". Deterministic so the same profile always
/// resolves to the same AVD and the create-if-missing path is idempotent.
/// </summary>
public static class ProfileNaming
{
    /// <summary>
    /// Keeps letters and digits, collapses each run of other characters into one dash and trims
    /// edge dashes: "Pixel 7 (API 34)" gives "pixel-7-api-34".
    /// </summary>
    public static string Slugify(string name)
    {
        var sb = new StringBuilder((name ?? "").Length);
        bool lastDash = false;
        foreach (var ch in (name ?? "").ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) { sb.Append(ch); lastDash = false; }
            else if (!lastDash) { sb.Append('-'); lastDash = true; }
        }
        return sb.ToString().Trim('-');
    }

    public static string DeriveAvdName(string name)
    {
        var slug = Slugify(name);
        // Null or a name without letters or digits gives an empty slug, hence the fixed fallback.
        return slug.Length == 0 ? "bridavan-android" : $"bridavan-{slug}";
    }

    public static string DeriveSimName(string name)
    {
        var slug = Slugify(name);
        return slug.Length == 0 ? "bridavan-ios" : $"bridavan-{slug}";
    }
}
