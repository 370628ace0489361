using System.Text.Json;
using System.Threading.Tasks;
using BridaVan.Shared.Storage;

namespace BridaVan.Shared.Analytics;

/// <summary>
/// Keeps one installation record under a single storage key; with no storage it keeps nothing and
/// every call yields null or does nothing.
/// </summary>
public sealed class AnalyticsInstallationStore
{
	private const string Key = "analytics_installation";
	private const int SchemaVersion = 1;

	private readonly VersionedStore<AnalyticsInstallation>? _store;
	private readonly TimeProvider _time;

	public AnalyticsInstallationStore(ILocalStorage? storage, TimeProvider? time = null)
	{
		_time = time ?? TimeProvider.System;
		if (storage is null)
		{
			return;
		}

		// Any stored schema version other than 1 reads back as null, so EnsureAsync then writes a
		// fresh id over it.
		_store = new VersionedStore<AnalyticsInstallation>(
			storage,
			Key,
			SchemaVersion,
			i => JsonSerializer.Serialize(i),
			(json, version) =>
				version == SchemaVersion ? JsonSerializer.Deserialize<AnalyticsInstallation>(json) : null);
	}

	public async Task<Guid?> GetIdAsync()
	{
		return _store is null ? null : (await _store.LoadAsync())?.Id;
	}

	/// <summary>
	/// Returns the stored id, creating and saving a new one only when none loads.
	/// </summary>
	public async Task<Guid?> EnsureAsync()
	{
		if (_store is null)
		{
			return null;
		}

		AnalyticsInstallation? current = await _store.LoadAsync();
		if (current is not null)
		{
			return current.Id;
		}

		AnalyticsInstallation created = new(Guid.NewGuid(), _time.GetUtcNow());
		await _store.SaveAsync(created);
		return created.Id;
	}

	public Task DeleteAsync()
	{
		return _store?.RemoveAsync() ?? Task.CompletedTask;
	}
}
