namespace BridaVan.Caching;

/// <summary>
/// Resolves the "use the cache" filenames.
/// </summary>
public static class CacheFilenames
{
    public static string Resolve(CachingOptions? options)
    {
        if (options is null) return "";
        // A non-empty top-level Filename wins over the writing options' Filename; an empty string
        // means none is configured.
        return options.Filename.Length > 0
            ? options.Filename
            : options.Writing?.Filename ?? "";
    }

    public static string WithJsonExtension(string filename)
    {
        // An empty name stays empty rather than becoming a bare extension.
        if (filename.Length == 0) return filename;
        return filename.EndsWith(".json", StringComparison.Ordinal) ? filename : filename + ".json";
    }
}
