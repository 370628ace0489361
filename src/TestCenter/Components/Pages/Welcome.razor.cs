using System;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Entitlements;
using BridaVan.TestCenter.Components.Layout;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.TestCenter.Components.Pages;

/// <summary>
/// Anonymous access is needed because this page is shown before anyone has signed in.
/// </summary>
[AllowAnonymous]
[Layout(typeof(WelcomeLayout))]
[Route("/welcome")]
public class Welcome : ComponentBase
{
    /// <summary>
    /// Sign-in and sign-up share these query values and differ only by signUp=true, so change both
    /// together.
    /// </summary>
    private const string SignInUrl = "/Login?returnUrl=/&autoLogin=true";

    private const string SignUpUrl = "/Login?returnUrl=/&autoLogin=true&signUp=true";

    /// <summary>
    /// Used for both the browser tab title and the stage heading, so the two always match.
    /// </summary>
    private const string PageHeading = "Welcome to BridaVan Desktop";

    [Inject]
    private IServiceProvider Sp { get; set; } = default!;

    /// <summary>
    /// GetService returns null when EntitlementService is not registered, so the licensing link
    /// depends on service registration rather than failing. It is re-checked on every render.
    /// </summary>
    private bool LicensingAvailable => Sp.GetService<EntitlementService>() is not null;

    /// <summary>
    /// Sequence numbers must stay fixed literals per source position. Blazor diffs renders by them,
    /// so computed or reused numbers break updates.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, PageHeading)));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<CenteredStage>(4);
        builder.AddComponentParameter(5, "Logo", true);
        builder.AddComponentParameter(6, "Title", PageHeading);
        builder.AddComponentParameter(7, "Description",
            "Maintain and run agentic UI tests against any device. Sign in or create an account to get started.");
        // RenderStageContent writes into the builder CenteredStage hands it, not this one.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderStageContent);
        builder.CloseComponent();
    }

    private void RenderStageContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "w-full flex flex-col gap-2");

        builder.OpenComponent<BbButton>(11);
        builder.AddComponentParameter(12, "Href", SignInUrl);
        builder.AddComponentParameter(13, "Size", ButtonSize.Large);
        builder.AddComponentParameter(14, "Class", "w-full");
        // The nested lambda must write to its own builder parameter; writing to the outer builder
        // would place the icon outside the button.
        builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(16);
            content.AddComponentParameter(17, "Name", "log-in");
            content.AddComponentParameter(18, "Size", 15);
            content.CloseComponent();
            content.AddMarkupContent(19, "\n            Sign in\n        ");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenComponent<BbButton>(21);
        builder.AddComponentParameter(22, "Href", SignUpUrl);
        builder.AddComponentParameter(23, "Variant", ButtonVariant.Outline);
        builder.AddComponentParameter(24, "Size", ButtonSize.Large);
        builder.AddComponentParameter(25, "Class", "w-full");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<LucideIcon>(27);
            content.AddComponentParameter(28, "Name", "user-plus");
            content.AddComponentParameter(29, "Size", 15);
            content.CloseComponent();
            content.AddMarkupContent(30, "\n            Create account\n        ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(31, "\n\n    ");

        builder.OpenElement(32, "p");
        builder.AddAttribute(33, "class", "text-xs text-muted-foreground");
        // Each branch has its own sequence range (34–38 and 39–43), so switching branches replaces
        // the link rather than patching one into the other.
        if (LicensingAvailable)
        {
            builder.AddMarkupContent(34, "<span>Have a license key?</span>\n            ");
            builder.OpenComponent<TextLink>(35);
            builder.AddComponentParameter(36, "Href", "/entitlement/license/setup-license");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(link => link.AddContent(38, "Use license key")));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<TextLink>(39);
            builder.AddComponentParameter(40, "Href", "https://docs.vendor.example");
            builder.AddComponentParameter(41, "External", true);
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(link => link.AddContent(43, "Read the docs")));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n\n    ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "pt-6 w-full text-center text-xs text-muted-foreground");
        builder.AddMarkupContent(47, "\n        By continuing you agree to BridaVan's\n        ");
        builder.OpenComponent<TextLink>(48);
        builder.AddComponentParameter(49, "Href", "https://www.vendor.example/terms-of-service");
        builder.AddComponentParameter(50, "External", true);
        builder.AddComponentParameter(51, "Tone", TextLinkTone.Muted);
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(link => link.AddContent(53, "terms of service")));
        builder.CloseComponent();
        builder.AddMarkupContent(54, ".\n        ");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "mt-2 font-mono text-xs");
        builder.AddContent(57, "Version ");
        builder.AddContent(58, VersionInfo.App());
        builder.CloseElement();
        builder.CloseElement();
    }
}
