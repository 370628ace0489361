using System.Text.Json;
using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>
/// What the carry-over of an earlier version's settings (or a moved data folder) has to tell the user, kept in local
/// storage until the settings page's notice is dismissed.
/// </summary>
public static class UserConfigNotice
{
    /// <summary>The local storage key of the notice.</summary>
    public const string Key = "user_config_notice";

    /// <summary>The notice's lines; empty when there is none.</summary>
    public static async Task<IReadOnlyList<string>> ReadAsync(ILocalStorage local)
    {
        var text = await local.GetAsync(Key).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<string>>(text) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>Adds lines to the notice; a line it already holds is not added twice.</summary>
    public static async Task WriteAsync(ILocalStorage local, IEnumerable<string> lines)
    {
        var all = (await ReadAsync(local).ConfigureAwait(false)).ToList();
        all.AddRange(lines.Where(l => !string.IsNullOrWhiteSpace(l) && !all.Contains(l)));
        await local.SetAsync(Key, JsonSerializer.Serialize(all)).ConfigureAwait(false);
    }

    /// <summary>Removes the notice.</summary>
    public static Task DismissAsync(ILocalStorage local) => local.RemoveAsync(Key);
}
