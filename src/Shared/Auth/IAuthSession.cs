using System.Security.Claims;

namespace BridaVan.Shared.Auth;

/// <summary>The app's sign-in with the hub, as the services that follow the user see it.</summary>
public interface IAuthSession
{
    /// <summary>The signed-in user; an anonymous principal while signed out.</summary>
    ClaimsPrincipal User { get; }

    /// <summary>Whether a user is signed in.</summary>
    bool IsAuthenticated { get; }

    /// <summary>Raised when the user signs in or out.</summary>
    event Action Changed;

    /// <summary>Signs in through the browser.</summary>
    Task LoginAsync(CancellationToken cancellationToken);

    /// <summary>An access token that is still good, renewed when it runs out; null when signed out.</summary>
    Task<string?> GetValidAccessTokenAsync();
}
