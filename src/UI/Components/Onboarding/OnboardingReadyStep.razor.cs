using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Operations.Run.Components.Onboarding;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// The wizard's ready card: start with the demo project, skip it, choose another folder, or go back.
/// </summary>
public class OnboardingReadyStep : ComponentBase
{
    /// <summary>
    /// Decides whether the title copy mentions the video. It starts from the injected
    /// WelcomeVideo.IsOffered and can only move from true to false, once the player reports it is
    /// unavailable.
    /// </summary>
    private bool _video;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col items-center gap-6");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-center flex flex-col gap-2");
        builder.OpenComponent<CardTitle>(4);
        builder.AddComponentParameter(5, "Level", 1);
        builder.AddComponentParameter(6, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(7, "Text", "You're ready to test");
        builder.AddAttribute(8, "SentenceContent", (RenderFragment)(sentence =>
        {
            // The two sentences differ only in the video lead-in, so the text never points at a
            // video the player has given up on.
            sentence.AddContent(9, _video
                ? "Watch the two-minute quick start, then start with the demo project: a test of the BridaVan website, ready to run."
                : "Start with the demo project: a test of the BridaVan website, ready to run.");
            sentence.AddMarkupContent(10, "\n                More in our ");
            sentence.OpenComponent<TextLink>(11);
            sentence.AddComponentParameter(12, "Href", "https://www.youtube.com/playlist?list=PLb6Bfc4EwEdQ");
            sentence.AddComponentParameter(13, "External", true);
            sentence.AddAttribute(14, "ChildContent", (RenderFragment)(link => link.AddContent(15, "tutorial series on YouTube")));
            sentence.CloseComponent();
            sentence.AddMarkupContent(16, ".\n            ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n\n    ");

        // The player is rendered whether or not the video is offered. Only its OnUnavailable
        // callback feeds back here, by clearing _video.
        builder.OpenComponent<WelcomeVideoPlayer>(18);
        // EventCallback.Factory.Create with this as receiver makes Blazor re-render this component
        // after the callback runs. That is what refreshes the copy once _video turns false.
        builder.AddComponentParameter(19, "OnUnavailable", EventCallback.Factory.Create(this, VideoUnavailable));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n\n    ");

        builder.OpenElement(21, "p");
        builder.AddAttribute(22, "class", "w-full text-right text-xs text-muted-foreground -mb-4");
        builder.AddMarkupContent(23, "\n        Will be created in ");
        builder.OpenElement(24, "span");
        builder.AddAttribute(25, "class", "font-mono");
        // DemoLocation is a fixed relative path, Documents/BridaVan demo project, joined with the
        // platform separator. It does not reflect a folder chosen through OnChooseFolder.
        builder.AddContent(26, DemoLocation);
        builder.CloseElement();
        builder.AddMarkupContent(27, " ·\n        ");
        builder.OpenComponent<TextLink>(28);
        builder.AddComponentParameter(29, "Tone", TextLinkTone.Muted);
        // Choosing a folder is left entirely to the parent through OnChooseFolder. This component
        // keeps no chosen path of its own.
        builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnChooseFolder));
        builder.AddAttribute(31, "ChildContent", (RenderFragment)(link => link.AddContent(32, "Choose another folder")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n\n    ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "w-full flex items-center justify-between gap-3");
        builder.OpenComponent<BbButton>(36);
        builder.AddComponentParameter(37, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<LucideIcon>(40);
            button.AddComponentParameter(41, "Name", "arrow-left");
            button.AddComponentParameter(42, "Size", 15);
            button.AddComponentParameter(43, "Class", "mr-1.5");
            button.CloseComponent();
            button.AddMarkupContent(44, "\n            Back\n        ");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(45, "\n        ");
        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "flex items-center gap-2");
        builder.OpenComponent<BbButton>(48);
        builder.AddComponentParameter(49, "Variant", ButtonVariant.Ghost);
        builder.AddComponentParameter(50, "Class", "text-muted-foreground");
        // Skip and Back stay enabled while Busy is set. Only the start button is disabled.
        builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnExplore));
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(button => button.AddContent(53, "Skip the demo")));
        builder.CloseComponent();
        builder.AddMarkupContent(54, "\n            ");
        builder.OpenComponent<BbButton>(55);
        builder.AddComponentParameter(56, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(57, "Class", "h-11 px-5");
        // Busy disables the start button so a second click cannot fire OnStartFromTemplate while
        // the parent is still working on the first.
        builder.AddComponentParameter(58, "Disabled", Busy);
        builder.AddComponentParameter(59, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnStartFromTemplate));
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(button =>
        {
            button.AddMarkupContent(61, "\n                Start with the demo project\n                ");
            button.OpenComponent<LucideIcon>(62);
            button.AddComponentParameter(63, "Name", "arrow-right");
            button.AddComponentParameter(64, "Size", 15);
            button.AddComponentParameter(65, "Class", "ml-2");
            button.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    [Inject]
    private BridaVan.Operations.Run.Components.Onboarding.WelcomeVideo WelcomeVideo { get; set; } = null!;

    /// <summary>
    /// Read once when the component starts. A later change to IsOffered is not picked up by this
    /// instance.
    /// </summary>
    protected override void OnInitialized()
    {
        _video = WelcomeVideo.IsOffered;
    }

    /// <summary>
    /// Called when the video player gives up; the copy then stops mentioning the video.
    /// </summary>
    private void VideoUnavailable()
    {
        // No StateHasChanged is needed here because the callback's receiver, this component,
        // re-renders after it runs.
        _video = false;
    }

    [Parameter]
    public bool Busy { get; set; }

    [Parameter]
    public EventCallback OnStartFromTemplate { get; set; }

    [Parameter]
    public EventCallback OnExplore { get; set; }

    [Parameter]
    public EventCallback OnChooseFolder { get; set; }

    /// <summary>
    /// Where the demo project is created, shown relative to the user's Documents folder.
    /// </summary>
    private static string DemoLocation => Path.Combine("Documents", "BridaVan demo project");

    [Parameter]
    public EventCallback OnBack { get; set; }
}
