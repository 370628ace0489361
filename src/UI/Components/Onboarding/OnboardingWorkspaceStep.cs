using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Clients;
using BridaVan.Shared.Models;
using BridaVan.UI.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// The account step: which workspace of the signed-in account the app works in. One card per
/// membership; picking one selects it in <see cref="WorkspaceState"/>. What the user was offered
/// and had preselected goes into <see cref="Choice"/> for the step's analytics.
/// </summary>
public class OnboardingWorkspaceStep : ComponentBase, IDisposable
{
    [Inject] private WorkspaceState Workspaces { get; set; } = null!;
    [Inject] private WorkspaceMembershipsClient MembershipsClient { get; set; } = null!;
    [Inject] private TokenProvider TokenProvider { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    [Parameter, EditorRequired] public WorkspaceChoice Choice { get; set; } = null!;

    protected override async Task OnInitializedAsync()
    {
        Workspaces.OnChange += OnWorkspacesChanged;
        // Loaded here: the profile menu that loads them sits in the main layout, which a user not
        // yet onboarded never reaches.
        await WorkspaceMemberships.LoadAsync(MembershipsClient, Workspaces, TokenProvider,
            (await AuthStateProvider.GetAuthenticationStateAsync()).User);
        Choice.Opened(Workspaces.SelectedWorkspace?.Id);
    }

    protected override void OnParametersSet() => Choice.Count = Workspaces.Memberships.Count;

    // The memberships may load while the step is open.
    private void OnWorkspacesChanged() => _ = InvokeAsync(() =>
    {
        Choice.Count = Workspaces.Memberships.Count;
        StateHasChanged();
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col gap-5");
        builder.OpenComponent<CardTitle>(2);
        builder.AddComponentParameter(3, "Size", CardTitleSize.Display);
        builder.AddComponentParameter(4, "Level", 1);
        builder.AddComponentParameter(5, "Text", "Choose your workspace");
        builder.AddComponentParameter(6, "Sentence", "Runs, models and teammates belong to a workspace. You can switch it later from the profile menu.");
        builder.CloseComponent();
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex flex-col gap-2");
        builder.AddAttribute(9, "role", "radiogroup");
        builder.AddAttribute(10, "aria-label", "Workspace");
        foreach (var workspace in Workspaces.Memberships.Select(m => m.Workspace).OfType<WorkspaceDto>())
        {
            builder.OpenComponent<ChoiceCard>(11);
            builder.SetKey(workspace.Id);
            builder.AddComponentParameter(12, "Kind", ChoiceKind.Radio);
            builder.AddComponentParameter(13, "Id", $"workspace-{workspace.Id}");
            builder.AddComponentParameter(14, "Name", "workspace");
            builder.AddComponentParameter(15, "Icon", "building-2");
            builder.AddComponentParameter(16, "Title", workspace.Name);
            builder.AddComponentParameter(17, "Checked", workspace.Id == Workspaces.SelectedWorkspace?.Id);
            builder.AddComponentParameter(18, "OnChange", EventCallback.Factory.Create<bool>(this, _ => Workspaces.SetWorkspace(workspace)));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    public void Dispose() => Workspaces.OnChange -= OnWorkspacesChanged;
}
