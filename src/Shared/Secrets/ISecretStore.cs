using System.Collections.Generic;
using System.Threading.Tasks;

namespace BridaVan.Shared.Secrets;

public interface ISecretStore
{
	bool IsAvailable { get; }
	Task<IReadOnlyList<SecretInfo>> ListAsync();
	Task<IReadOnlyDictionary<string, string>> GetAllAsync();
	/// <summary>
	/// Value secrets are agent-visible unless the caller says otherwise.
	/// </summary>
	Task SetAsync(string name, string value, string description = "", bool agentVisible = true);
	Task SetTotpAsync(string name, string setupKey, string description = "");
	Task<IReadOnlyDictionary<string, string>> GetTotpSetupKeysAsync();
	Task RemoveAsync(string name);
}

/// <summary>
/// Value is a plain secret; Totp holds a setup key rather than a value.
/// </summary>
public enum SecretKind
{
	Value,
	Totp,
}
