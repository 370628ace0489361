using BridaVan.Shared.Storage;

namespace BridaVan.AppData.UserConfiguration;

/// <summary>Where the earlier versions' loose settings keys are read from: this user's local and secure storage.</summary>
public sealed record UserKeys(ILocalStorage Local, ISecureStorage Secure);
