namespace BridaVan.Shared;

/// <summary>
/// The signed-in user's bearer token for the hub clients, kept in step with the sign-in by the desktop's token sync.
/// </summary>
public sealed class TokenProvider
{
    /// <summary>The access token the hub calls carry; null or empty while signed out.</summary>
    public string? AuthorizationHeader
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnChange?.Invoke();
        }
    }

    /// <summary>Raised when the token changes.</summary>
    public event Action? OnChange;
}
