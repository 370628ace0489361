using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>A storage that holds nothing: every key reads as absent and nothing written is kept; for a program that keeps no secrets.</summary>
public sealed class EmptyStore : ILocalStorage, ISecureStorage
{
    public static EmptyStore Instance { get; } = new();

    public Task<string?> GetAsync(string key) => Task.FromResult<string?>(null);

    public Task SetAsync(string key, string value) => Task.CompletedTask;

    public Task RemoveAsync(string key) => Task.CompletedTask;
}
