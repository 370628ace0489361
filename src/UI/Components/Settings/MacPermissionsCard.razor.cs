using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// AgentOS on a Mac is denied Screen Recording and Accessibility by macOS until the user allows it
/// in System Settings. The grant goes to whichever app started AgentOS, and BridaVan Desktop does.
/// Polled, because macOS has no way to say the answer changed on the Accessibility half.
/// </summary>
public partial class MacPermissionsCard : ComponentBase, IDisposable
{
    [Inject] private ISystemPermissions Permissions { get; set; } = null!;

    private System.Threading.Timer? _poll;

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    protected override void OnInitialized()
    {
        // Only on a Mac; nothing polls where there's nothing to ask.
        if (!Permissions.IsSupported)
            return;
        // The timer only triggers a re-render; the rows read IsGranted again on each render, every
        // two seconds.
        _poll = new System.Threading.Timer(_ =>
        {
            // Timer callbacks run on a thread-pool thread, so the render is marshalled through
            // InvokeAsync.
            InvokeAsync(StateHasChanged);
        }, null, PollInterval, PollInterval);
    }

    public void Dispose() => _poll?.Dispose();

    private async Task GrantAsync(SystemPermissionKind kind)
    {
        // The first ask raises the macOS sheet that says which app wants the permission — the
        // whole point of granting AgentOS's through BridaVan Desktop instead of through AgentOS.
        if (!await Task.Run(() => Permissions.Request(kind)))
        {
            // When the request isn't granted, System Settings opens at that permission so the user
            // can allow it there.
            Permissions.OpenSettings(kind);
        }
    }
}
