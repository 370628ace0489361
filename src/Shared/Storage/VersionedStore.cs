using System.Text.Json.Nodes;

namespace BridaVan.Shared.Storage;

/// <summary>
/// One document kept under one key, stamped with the version of its shape. The reader is handed the stored text and
/// the version it was written at, and answers null for a version it cannot read, which then reads as absent.
/// </summary>
public sealed class VersionedStore<T>(
    IKeyValueStore inner,
    string key,
    int version,
    Func<T, string> serialize,
    Func<string, int, T?> deserialize)
    where T : class
{
    /// <summary>The document, or null when none is stored, it is unreadable, or its version is not read.</summary>
    public async Task<T?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var text = await inner.GetAsync(key).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        try
        {
            if (JsonNode.Parse(text) is not JsonObject envelope
                || envelope["version"]?.GetValue<int>() is not { } stored
                || envelope["data"]?.GetValue<string>() is not { } data)
            {
                return null;
            }

            return deserialize(data, stored);
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Writes the document at the current version.</summary>
    public Task SaveAsync(T value, CancellationToken cancellationToken = default) =>
        inner.SetAsync(key, new JsonObject { ["version"] = version, ["data"] = serialize(value) }.ToJsonString());

    /// <summary>Removes the document.</summary>
    public Task RemoveAsync(CancellationToken cancellationToken = default) => inner.RemoveAsync(key);
}
