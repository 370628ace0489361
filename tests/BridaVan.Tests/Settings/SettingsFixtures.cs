using BridaVan.Configuration;
using BridaVan.Persistence;
using BridaVan.Shared.Storage;

namespace BridaVan.Tests.Settings;

/// <summary>A section every scope of the precedence test may hold.</summary>
[ConfigKey("precedenceProbe")]
[Scopes(PersistenceScope.User, PersistenceScope.Project, PersistenceScope.ProjectLocal, Default = PersistenceScope.User)]
public sealed record PrecedenceProbeConfig : IConfigPart<BridaVanConfig>
{
    public string? Value { get; init; }
}

/// <summary>Secure storage in memory.</summary>
internal sealed class MemoryStorage : ISecureStorage, ILocalStorage
{
    public Dictionary<string, string> Values { get; } = [];

    /// <summary>
    /// A missing key reads as null.
    /// </summary>
    public Task<string?> GetAsync(string key) => Task.FromResult(Values.GetValueOrDefault(key));

    public Task SetAsync(string key, string value)
    {
        Values[key] = value;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key)
    {
        // Removing a missing key does nothing.
        Values.Remove(key);
        return Task.CompletedTask;
    }
}

/// <summary>A folder removed with the test.</summary>
internal sealed class TempFolder : IDisposable
{
    /// <summary>
    /// Created at construction, under the system temporary folder, with a fixed prefix.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("bridavan-settings-").FullName;

    /// <summary>
    /// Creates the whole path and returns it. Asking again for an existing folder returns the same
    /// path.
    /// </summary>
    public string Sub(params string[] parts) => Directory.CreateDirectory(System.IO.Path.Combine([Path, .. parts])).FullName;

    /// <summary>
    /// Recursive, so everything a test wrote goes with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
