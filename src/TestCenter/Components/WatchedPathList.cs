#pragma warning disable 1591

namespace BridaVan.TestCenter.Components
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::BridaVan.DesignSystem.Components;

    public class WatchedPathList : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::BridaVan.DesignSystem.Components.ItemList>(0);
            __builder.AddComponentParameter(1, "AriaLabel", "Watched files and folders");
            // Decides whether the Empty fragment is shown; ChildContent is still passed but has no
            // rows to draw.
            __builder.AddComponentParameter(2, "IsEmpty", Paths.Count == 0);
            __builder.AddAttribute(3, "Empty", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddMarkupContent(4, "<p class=\"text-sm text-muted-foreground\">Nothing watched yet. Add a file, or a folder.</p>");
            }));
            __builder.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                foreach (var entry in Paths)
                {
                    __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.ItemRow>(6);
                    __builder2.AddComponentParameter(7, "Title", DisplayName(entry));
                    __builder2.AddComponentParameter(8, "Subtitle", entry.Path);
                    __builder2.AddComponentParameter(9, "MonoSubtitle", true);
                    __builder2.AddComponentParameter(10, "Icon", entry.IsFolder ? "folder" : "file");
                    __builder2.AddComponentParameter(11, "Muted", !entry.Enabled);
                    __builder2.AddAttribute(12, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        // The change button shows only when CanChange is set; the pause switch and
                        // remove button are always shown.
                        if (CanChange)
                        {
                            __builder3.OpenComponent<global::BlazorBlueprint.Components.BbButton>(13);
                            __builder3.AddComponentParameter(14, "Variant", global::BlazorBlueprint.Components.ButtonVariant.Ghost);
                            __builder3.AddComponentParameter(15, "Size", global::BlazorBlueprint.Components.ButtonSize.Icon);
                            __builder3.AddComponentParameter(16, "title", "Choose another " + KindWord(entry));
                            __builder3.AddComponentParameter(17, "AriaLabel", "Change " + entry.Path);
                            // Bound through _loop so the click reaches this row's entry rather
                            // than the last one in the loop.
                            __builder3.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _loop.For<global::BridaVan.TestCenter.Services.WatchedPath>(entry, ChangeAsync)));
                            __builder3.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<global::BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(20);
                                __builder4.AddComponentParameter(21, "Name", "pencil");
                                __builder4.AddComponentParameter(22, "Size", 14);
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }
                        __builder3.OpenComponent<global::BlazorBlueprint.Components.BbSwitch>(23);
                        __builder3.AddComponentParameter(24, "Size", global::BlazorBlueprint.Components.SwitchSize.Sm);
                        // The accessible label describes what the switch will do next, so it flips
                        // with the entry's current state.
                        __builder3.AddComponentParameter(25, "AriaLabel", entry.Enabled ? "Pause watching " + entry.Path : "Watch " + entry.Path + " again");
                        __builder3.AddComponentParameter(26, "Checked", entry.Enabled);
                        // Sends the entry and the requested state up as a tuple; the switch
                        // reflects Enabled only once the parent updates the entry.
                        __builder3.AddComponentParameter(27, "CheckedChanged", EventCallback.Factory.Create<bool>(this, _loop.For<global::BridaVan.TestCenter.Services.WatchedPath, bool>(entry, ToggleAsync)));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(28, "\n                    ");
                        __builder3.OpenComponent<global::BlazorBlueprint.Components.BbButton>(29);
                        __builder3.AddComponentParameter(30, "Variant", global::BlazorBlueprint.Components.ButtonVariant.Ghost);
                        __builder3.AddComponentParameter(31, "Size", global::BlazorBlueprint.Components.ButtonSize.Icon);
                        __builder3.AddComponentParameter(32, "title", "Remove " + KindWord(entry));
                        __builder3.AddComponentParameter(33, "AriaLabel", "Remove " + entry.Path);
                        __builder3.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _loop.For<global::BridaVan.TestCenter.Services.WatchedPath>(entry, RemoveAsync)));
                        __builder3.AddAttribute(35, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<global::BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(36);
                            __builder4.AddComponentParameter(37, "Name", "trash-2");
                            __builder4.AddComponentParameter(38, "Size", 14);
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }));
                    __builder2.CloseComponent();
                }
            }));
            __builder.CloseComponent();
        }

        /// <summary>Choose a different target for an already-watched entry.</summary>
        [global::Microsoft.AspNetCore.Components.Parameter]
        public bool CanChange { get; set; } = false;

        Task ChangeAsync(global::BridaVan.TestCenter.Services.WatchedPath entry) => OnChange.InvokeAsync(entry);
        /// <summary>
        /// Tuple shape must match OnToggle's (Entry, Enabled) parameter.
        /// </summary>
        Task ToggleAsync(global::BridaVan.TestCenter.Services.WatchedPath entry, bool enabled) => OnToggle.InvokeAsync((entry, enabled));
        Task RemoveAsync(global::BridaVan.TestCenter.Services.WatchedPath entry) => OnRemove.InvokeAsync(entry);

        /// <summary>
        /// Drives the tooltip wording, e.g. "Remove folder" or "Choose another file".
        /// </summary>
        private static string KindWord(global::BridaVan.TestCenter.Services.WatchedPath entry) => entry.IsFolder ? "folder" : "file";

        /// <summary>
        /// Trailing separators are trimmed first so a folder path like C:\logs\ shows "logs"
        /// instead of an empty name.
        /// </summary>
        private static string DisplayName(global::BridaVan.TestCenter.Services.WatchedPath entry)
        {
            var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(entry.Path));
            // A path with no last segment, such as a drive root, falls back to showing the whole
            // path as the title.
            return name.Length > 0 ? name : entry.Path;
        }

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<global::BridaVan.TestCenter.Services.WatchedPath> OnChange { get; set; }

        private readonly LoopHandlers _loop = new();

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<(global::BridaVan.TestCenter.Services.WatchedPath Entry, bool Enabled)> OnToggle { get; set; }

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<global::BridaVan.TestCenter.Services.WatchedPath> OnRemove { get; set; }

        /// <summary>
        /// Required by the editor, but an unset list still defaults to empty and shows the empty
        /// message rather than failing.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.Parameter, global::Microsoft.AspNetCore.Components.EditorRequired]
        public IReadOnlyList<global::BridaVan.TestCenter.Services.WatchedPath> Paths { get; set; } = [];
    }
}
#pragma warning restore 1591
