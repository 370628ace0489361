namespace BridaVan.Shared.Entitlements;

/// <summary>
/// Holds at most the one licence key that ReadAsync returns, or null.
/// </summary>
public interface ILicenseKeyStore
{
	Task<string?> ReadAsync();
	Task SaveAsync(string licenseKey);
	Task RemoveAsync();
}
