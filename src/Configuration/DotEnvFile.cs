namespace BridaVan.Configuration;

/// <summary>
/// Reads a file of KEY=VALUE lines into the process environment. Values
/// there are where secrets belong, so this is how a secret becomes
/// variables without ever being written into the document.
/// </summary>
public static class DotEnvFile
{
    /// <summary>
    /// Sets every variable that is not already set and returns the names
    /// it set: a variable in the process environment always wins.
    /// </summary>
    public static IReadOnlySet<string> Load(string path)
    {
        var loaded = new HashSet<string>(StringComparer.Ordinal);
        // A missing file loads nothing and is not an error.
        if (!File.Exists(path))
        {
            return loaded;
        }
        foreach (var raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            int equals = line.IndexOf('=', StringComparison.Ordinal);
            // A line with no '=' or with an empty name before it is skipped silently.
            if (equals <= 0)
            {
                continue;
            }
            string name = line[..equals].Trim();
            // Quotes are removed only when the same kind encloses the whole trimmed value; "a'
            // stays as written.
            if (SetIfUnset(name, Unquote(line[(equals + 1)..].Trim())))
            {
                loaded.Add(name);
            }
        }
        return loaded;
    }

    private static string Unquote(string value)
    {
        if (value.Length >= 2 && value.StartsWith('"') && value.EndsWith('"'))
        {
            return value[1..^1];
        }
        if (value.Length >= 2 && value.StartsWith('\'') && value.EndsWith('\''))
        {
            return value[1..^1];
        }
        return value;
    }

    private static bool SetIfUnset(string key, string value)
    {
        // A variable already set, even to an empty string, is left alone, so the process
        // environment wins over the file.
        if (Environment.GetEnvironmentVariable(key) is not null)
        {
            return false;
        }
        Environment.SetEnvironmentVariable(key, value);
        return true;
    }
}
