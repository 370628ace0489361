using BridaVan.DesignSystem.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Stops an edit from being silently thrown away: while <see cref="When"/> is true, leaving the page —
/// a sidebar link, Back, or a link inside the page — asks "Leave this page? … lose this" instead of
/// navigating. External navigation (closing the tab) is met by the browser's own native prompt.
///
/// <para>
/// Built on the router's <c>NavigationLock</c>. Pressing Leave sets <see cref="_allowNext"/> first, so the
/// navigation it starts is let through instead of cancelled into a dialog the user has already answered.
/// </para>
/// </summary>
public class UnsavedChangesGuard : ComponentBase
{
    bool _confirming;
    string? _pendingTarget;
    bool _allowNext;

    /// <summary>True while there are unsaved changes worth protecting.</summary>
    [Parameter] public bool When { get; set; }
    [Parameter] public string Title { get; set; } = "Leave this page?";
    [Parameter] public string Message { get; set; } = "You have unsaved progress on this page. If you leave now, all of it will be lost.";

    [Inject] NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<NavigationLock>(0);
        // The browser's native prompt on tab close or reload follows When directly, so it is only
        // active while changes are unsaved.
        builder.AddComponentParameter(1, "ConfirmExternalNavigation", When);
        builder.AddComponentParameter(2, "OnBeforeInternalNavigation",
            EventCallback.Factory.Create<LocationChangingContext>(this, OnBeforeInternalNavigation));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenComponent<ConfirmDialog>(4);
        builder.AddComponentParameter(5, "Open", _confirming);
        builder.AddComponentParameter(6, "Title", Title);
        builder.AddComponentParameter(7, "Description", Message);
        builder.AddComponentParameter(8, "CancelText", "Stay");
        builder.AddComponentParameter(9, "ConfirmText", "Leave & lose progress");
        builder.AddComponentParameter(10, "Destructive", true);
        builder.AddComponentParameter(11, "Irreversible", true);
        builder.AddComponentParameter(12, "OnConfirm", EventCallback.Factory.Create(this, Leave));
        builder.AddComponentParameter(13, "OnCancel", EventCallback.Factory.Create(this, Stay));
        builder.CloseComponent();
    }

    /// <summary>
    /// The next navigation was chosen by the user — a button, an entry in the page, typing a URL, or a
    /// dialog of ours — so let it through. Without this, navigating there while unsaved changes exist
    /// would be cancelled and immediately asked about, as though the change of mind never happened.
    /// </summary>
    public void AllowNext() => _allowNext = true;

    void OnBeforeInternalNavigation(LocationChangingContext context)
    {
        // With no unsaved changes, or after a navigation was allowed, the change goes through
        // untouched. _allowNext is cleared as it is used, so it lets through only the one
        // navigation it was set for.
        if (_allowNext || !When)
        {
            _allowNext = false;
            return;
        }

        // The route change is cancelled and its target is kept, so that Leave can replay exactly
        // that navigation after the dialog is answered.
        context.PreventNavigation();
        _pendingTarget = context.TargetLocation;
        _confirming = true;
    }

    void Stay()
    {
        // Cancelling drops the pending target, so a later Leave cannot replay a navigation the
        // user turned down.
        _confirming = false;
        _pendingTarget = null;
    }

    void Leave()
    {
        _confirming = false;
        var target = _pendingTarget;
        _pendingTarget = null;
        // If there is no pending target, no navigation was blocked, so confirming has nothing to
        // replay and only closes the dialog.
        if (target is null)
        {
            return;
        }

        // This is set before NavigateTo because that call re-enters OnBeforeInternalNavigation. If
        // the order were swapped, the replayed navigation would be cancelled and the dialog would
        // open again.
        _allowNext = true;
        Nav.NavigateTo(target, forceLoad: false, replace: false);
    }
}
