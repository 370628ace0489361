using BridaVan.Devices.Declarations;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// Asks which device a rerun should go to. No save step: picking a profile is the whole
/// flow. It reads the devices the caller already has loaded.
/// </summary>
public class DevicePickerDialog : ComponentBase
{
    private const string DefaultIcon = "monitor";

    [Parameter, EditorRequired]
    public IReadOnlyList<Profile> Profiles { get; set; } = Array.Empty<Profile>();

    /// <summary>What is being rerun, for the title: "this test", or "feature X".</summary>
    [Parameter]
    public string? Subject { get; set; }

    /// <summary>Why it could not be rerun where the history says it ran, when that is why this opened.</summary>
    [Parameter]
    public string? Reason { get; set; }

    [Parameter]
    public EventCallback<Profile> OnPick { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTakeover>(0);
        // The takeover is open exactly when Subject is set; a null Subject closes it, so callers
        // control visibility through Subject alone.
        __builder.AddComponentParameter(1, "Open", Subject is not null);
        __builder.AddComponentParameter(2, "AriaLabel", "Pick a device for the rerun");
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)(__builder2 => {
            __builder2.OpenComponent<FullPageEditor>(4);
            __builder2.AddComponentParameter(5, "Parent", "Runs");
            // When Subject is null the takeover is closed, and the title would read "Rerun  on…".
            __builder2.AddComponentParameter(6, "Title", "Rerun " + Subject + " on…");
            __builder2.AddComponentParameter(7, "Description", Reason);
            __builder2.AddComponentParameter(8, "HasSave", false);
            // The editor hides its save button and gets a save handler that reports no errors,
            // since picking a row is the whole flow.
            __builder2.AddComponentParameter(9, "OnSave", (Func<Task<IReadOnlyList<EditorError>>>)NoSaveAsync);
            __builder2.AddComponentParameter(10, "OnCancel", EventCallback.Factory.Create(this, OnCancel));
            __builder2.AddAttribute(11, "ChildContent", (RenderFragment)(__builder3 => {
                __builder3.OpenComponent<ItemList>(12);
                __builder3.AddComponentParameter(13, "AriaLabel", "Devices");
                // With no profiles the list shows the empty state that points to the Devices page,
                // so a rerun cannot be sent anywhere from here.
                __builder3.AddComponentParameter(14, "IsEmpty", Profiles.Count == 0);
                __builder3.AddAttribute(15, "Empty", (RenderFragment)(__builder4 => {
                    __builder4.OpenComponent<BbEmpty>(16);
                    __builder4.AddComponentParameter(17, "Title", "No devices are configured");
                    __builder4.AddComponentParameter(18, "Description", "Add one on the Devices page first.");
                    __builder4.CloseComponent();
                }));
                __builder3.AddAttribute(19, "ChildContent", (RenderFragment)(__builder4 => {
                    foreach (var profile in Profiles)
                    {
                        // Copies the loop variable before the handlers below capture it.
                        var p = profile;
                        __builder4.OpenComponent<ItemRow>(20);
                        // A profile with no icon shows DefaultIcon.
                        __builder4.AddComponentParameter(21, "Icon", p.Icon ?? DefaultIcon);
                        __builder4.AddComponentParameter(22, "Title", p.Name);
                        __builder4.AddComponentParameter(23, "Subtitle", p.Description);
                        // The row and its "Rerun here" button both pick the same profile, so
                        // either one ends the flow through OnPick.
                        __builder4.AddComponentParameter(24, "OnSelect", EventCallback.Factory.Create(this, _loop.For(p, PickAsync)));
                        __builder4.AddAttribute(25, "Actions", (RenderFragment)(__builder5 => {
                            __builder5.OpenComponent<BbButton>(26);
                            __builder5.AddComponentParameter(27, "Size", ButtonSize.Sm);
                            __builder5.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For(p, PickAsync)));
                            __builder5.AddAttribute(29, "ChildContent", (RenderFragment)(__builder6 => {
                                __builder6.AddContent(30, "Rerun here");
                            }));
                            __builder5.CloseComponent();
                        }));
                        __builder4.CloseComponent();
                    }
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    private Task PickAsync(Profile profile) => OnPick.InvokeAsync(profile);

    private static Task<IReadOnlyList<EditorError>> NoSaveAsync()
        => Task.FromResult<IReadOnlyList<EditorError>>(Array.Empty<EditorError>());

    private readonly LoopHandlers _loop = new();
}
