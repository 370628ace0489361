using BridaVan.Operations.Run.Components.Dreaming;
using BridaVan.Operations.Run.Services.Dreaming;
using BridaVan.TestCenter.Domain;
using BridaVan.TestCenter.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Pages;

[Route("/dreaming/review")]
public class DreamReview : ComponentBase, IDisposable
{
    [Inject]
    private NavigationManager Nav
    {
        get;
        set;
    } = null!;
    [Inject]
    private ProjectManager Project
    {
        get;
        set;
    } = null!;
    [Inject]
    private DreamingService Dreaming
    {
        get;
        set;
    } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Dreaming review")));
        builder.CloseComponent();

        // Without a current project there is nothing to root paths on, so only the title renders.
        if (Project.Current == null)
        {
            return;
        }

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "h-full");

        builder.OpenComponent<DreamReviewDialog>(5);
        // The dialog is open only under the same condition that keeps the page from redirecting.
        builder.AddComponentParameter(6, "Open", Dreaming.State == DreamingState.ResultsReady && Dreaming.HasPendingReview);
        builder.AddComponentParameter(7, "Proposals", Dreaming.Pending);
        builder.AddComponentParameter(8, "Session", Dreaming.LastSession);
        builder.AddComponentParameter(9, "Advisories", Dreaming.PendingAdvisories);
        builder.AddComponentParameter(10, "Decisions", Dreaming.StagedDecisions);
        builder.AddComponentParameter(11, "OnAccept", EventCallback.Factory.Create<string>(this, id => ToggleAsync(id, true)));
        builder.AddComponentParameter(12, "OnReject", EventCallback.Factory.Create<string>(this, id => ToggleAsync(id, false)));
        builder.AddComponentParameter(13, "OnAcceptAll", EventCallback.Factory.Create(this, () => Dreaming.StageAllProposalsAsync(true)));
        builder.AddComponentParameter(14, "OnRejectAll", EventCallback.Factory.Create(this, () => Dreaming.StageAllProposalsAsync(false)));
        builder.AddComponentParameter(15, "OnReset", EventCallback.Factory.Create(this, Dreaming.ResetStagedProposalsAsync));
        // Acknowledging an advisory reuses the accept toggle on its id, so a second acknowledge
        // clears it again.
        builder.AddComponentParameter(16, "OnAcknowledgeAdvisory", EventCallback.Factory.Create<string>(this, id => ToggleAsync(id, true)));
        builder.AddComponentParameter(17, "ProjectRoot", ((Node)Project.Current).FullPath);
        builder.AddComponentParameter(18, "TestsPath", Project.Current.TestsPath);
        builder.AddComponentParameter(19, "OnFinish", EventCallback.Factory.Create(this, FinishAsync));
        builder.AddComponentParameter(20, "OnClose", EventCallback.Factory.Create(this, Close));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Dreaming.Changed += OnChanged;
        // Checked at startup as well as on each change, so arriving here with no pending review
        // leaves at once.
        RedirectIfNothingToReview();
    }

    private void OnChanged()
    {
        // Changed can fire off the renderer's sync context; InvokeAsync marshals the redirect
        // check and re-render onto it.
        InvokeAsync(() =>
        {
            RedirectIfNothingToReview();
            StateHasChanged();
        });
    }

    /// <summary>
    ///     Reached the page without something to review (bookmark, raced run):
    ///     the review page only ever fronts a pending review.
    /// </summary>
    private void RedirectIfNothingToReview()
    {
        if (Dreaming.State != DreamingState.ResultsReady || !Dreaming.HasPendingReview)
        {
            Nav.NavigateTo("/dashboard");
        }
    }

    /// <summary>
    /// Clicking the decision that is already staged clears it (stages null), so the accept and
    /// reject buttons each work as a toggle. An id with no staged entry always gets the chosen
    /// decision.
    /// </summary>
    private Task ToggleAsync(string id, bool decision) =>
        Dreaming.StageAsync(id, Dreaming.StagedDecisions.TryGetValue(id, out var current) && current == decision ? null : decision);

    private async Task FinishAsync()
    {
        // Unsubscribes before applying, so Changed events raised while the staged decisions are
        // applied do not trigger the empty-review redirect or re-render a page that is being left.
        Dreaming.Changed -= OnChanged;
        await Dreaming.ApplyStagedAsync();
        Nav.NavigateTo("/dashboard");
    }

    private void Close()
    {
        Nav.NavigateTo("/dashboard");
    }

    public void Dispose()
    {
        // Detaches from the service so it holds no reference to a disposed page.
        Dreaming.Changed -= OnChanged;
    }
}
