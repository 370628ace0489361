namespace BridaVan.Caching;

internal static class CacheFilenames
{
    public static string Resolve(CachingOptions options)
    {
        if (options is null)
            return "";

        // A non-empty top-level Filename wins, then Writing.Filename, else an empty string.
        return options.Filename.Length > 0 ? options.Filename : options.Writing?.Filename ?? "";
    }

    public static string WithJsonExtension(string filename)
    {
        // An empty name stays empty. The check is case-sensitive, so "x.JSON" still gains ".json".
        return filename.Length > 0 && !filename.EndsWith(".json", StringComparison.Ordinal)
            ? filename + ".json"
            : filename;
    }
}
