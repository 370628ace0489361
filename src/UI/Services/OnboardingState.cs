using System.Threading.Tasks;
using BridaVan.Shared.Storage;

namespace BridaVan.UI.Services;

/// <summary>
/// Whether this install has been through onboarding, kept in local storage. A host without
/// local storage has no onboarding: it is unavailable there and counts as done.
/// </summary>
public sealed class OnboardingState(ILocalStorage? storage)
{
    private const string CompletedKey = "onboarding.completed";

    public bool IsAvailable => storage is not null;

    public async Task<bool> IsCompletedAsync() =>
        storage is null || await storage.GetAsync(CompletedKey) == "true";

    public Task MarkCompletedAsync() => storage?.SetAsync(CompletedKey, "true") ?? Task.CompletedTask;

    /// <summary>Starts onboarding over on the next visit.</summary>
    public Task ResetAsync() => storage?.RemoveAsync(CompletedKey) ?? Task.CompletedTask;
}
