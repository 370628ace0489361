using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BridaVan.TestCenter.Services;

namespace BridaVan.TestCenter.Components.Pages;

[Route("/project/export")]
public class ProjectExport : ComponentBase
{
    [SupplyParameterFromQuery(Name = "returnUrl")]
    public string? ReturnUrl { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private ProjectManager Project { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Export project")));
        builder.CloseComponent();

        // The editor is built only while a project is open; otherwise the page renders just its
        // title until the redirect home takes effect.
        if (Project.Current is not null)
        {
            builder.OpenComponent<ExportProjectEditor>(3);
            builder.AddComponentParameter(4, "OnClose", EventCallback.Factory.Create(this, Leave));
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        if (Project.Current is null)
        {
            // Replacing the history entry keeps Back from returning to this page when no project
            // is open.
            Navigation.NavigateTo("/", forceLoad: false, replace: true);
        }
    }

    private void Leave()
    {
        // The returnUrl query value is resolved by ProjectFlowReturn.Target, which also receives
        // null when the query omits it.
        Navigation.NavigateTo(ProjectFlowReturn.Target(ReturnUrl));
    }
}
