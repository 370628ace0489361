namespace BridaVan.TestCenter.Services;

/// <summary>
/// Writable is declared first, so it is the default zero value.
/// </summary>
public enum TriggerStoreState
{
    Writable,
    ReadOnly,
}
