#pragma warning disable 1591

namespace BridaVan.TestCenter.Components
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::BridaVan.DesignSystem.Components;
    using global::BridaVan.Devices.Services;
    using global::BridaVan.TestCenter.Services;

    public class TriggerList : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Renders nothing at all when there are no triggers; any empty-state message has to
            // come from the parent.
            if (Triggers.Count > 0)
            {
                __builder.OpenComponent<global::BridaVan.DesignSystem.Components.ItemList>(0);
                __builder.AddComponentParameter(1, "AriaLabel", "Triggers");
                // Each row's handlers are bound through _loop to that row's trigger, so a click
                // acts on the trigger it was drawn for and not on whatever the loop variable last
                // held.
                __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                    foreach (var trigger in Triggers)
                    {
                        __builder2.OpenComponent<global::BridaVan.DesignSystem.Components.ItemRow>(3);
                        __builder2.AddComponentParameter(4, "Icon", Kind(trigger));
                        __builder2.AddComponentParameter(5, "Title", trigger.TargetPath);
                        __builder2.AddComponentParameter(6, "Muted", !trigger.Enabled);
                        __builder2.AddAttribute(7, "Status", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenElement(8, "span");
                            __builder3.AddAttribute(9, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
                            __builder3.OpenComponent<global::BlazorBlueprint.Components.BbCheckbox>(10);
                            // The checkbox id and the label's For below must build the same
                            // string, so trigger ids need to be unique within the list or clicking
                            // one label would toggle another row.
                            __builder3.AddComponentParameter(11, "Id", "trigger-on-" + trigger.Id);
                            __builder3.AddComponentParameter(12, "Checked", trigger.Enabled);
                            // Passes the new checked state up with the trigger; this list never
                            // changes Enabled itself, so the box only stays changed if the parent
                            // updates the trigger and re-renders.
                            __builder3.AddComponentParameter(13, "CheckedChanged", EventCallback.Factory.Create<bool>(this, _loop.For<Trigger, bool>(trigger, ToggleEnabledAsync)));
                            __builder3.CloseComponent();
                            __builder3.AddMarkupContent(14, "\n                        ");
                            __builder3.OpenComponent<global::BlazorBlueprint.Components.BbLabel>(15);
                            __builder3.AddComponentParameter(16, "For", "trigger-on-" + trigger.Id);
                            __builder3.AddComponentParameter(17, "Class", "text-xs font-normal text-muted-foreground");
                            __builder3.AddAttribute(18, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                __builder4.AddContent(19, "on");
                            }));
                            __builder3.CloseComponent();
                            __builder3.CloseElement();
                        }));
                        __builder2.AddAttribute(20, "Actions", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            // The edit button appears only when a parent handles OnEdit, while
                            // delete is always shown, so OnDelete should always be supplied.
                            if (OnEdit.HasDelegate)
                            {
                                __builder3.OpenComponent<global::BlazorBlueprint.Components.BbButton>(21);
                                __builder3.AddComponentParameter(22, "Variant", global::BlazorBlueprint.Components.ButtonVariant.Ghost);
                                __builder3.AddComponentParameter(23, "Size", global::BlazorBlueprint.Components.ButtonSize.Icon);
                                __builder3.AddComponentParameter(24, "Class", "shrink-0");
                                __builder3.AddComponentParameter(25, "title", "Edit trigger");
                                __builder3.AddComponentParameter(26, "AriaLabel", "Edit trigger");
                                __builder3.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _loop.For<Trigger>(trigger, EditAsync)));
                                __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                    __builder4.OpenComponent<global::BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(29);
                                    __builder4.AddComponentParameter(30, "Name", "pencil");
                                    __builder4.AddComponentParameter(31, "Size", 13);
                                    __builder4.CloseComponent();
                                }));
                                __builder3.CloseComponent();
                            }
                            __builder3.OpenComponent<global::BlazorBlueprint.Components.BbButton>(32);
                            __builder3.AddComponentParameter(33, "Variant", global::BlazorBlueprint.Components.ButtonVariant.Ghost);
                            __builder3.AddComponentParameter(34, "Size", global::BlazorBlueprint.Components.ButtonSize.Icon);
                            __builder3.AddComponentParameter(35, "Class", "shrink-0");
                            __builder3.AddComponentParameter(36, "title", "Delete trigger");
                            __builder3.AddComponentParameter(37, "AriaLabel", "Delete trigger");
                            __builder3.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, _loop.For<Trigger>(trigger, DeleteAsync)));
                            __builder3.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                                __builder4.OpenComponent<global::BlazorBlueprint.Icons.Lucide.Components.LucideIcon>(40);
                                __builder4.AddComponentParameter(41, "Name", "trash-2");
                                __builder4.AddComponentParameter(42, "Size", 13);
                                __builder4.CloseComponent();
                            }));
                            __builder3.CloseComponent();
                        }));
                        __builder2.AddAttribute(43, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                            __builder3.OpenElement(44, "div");
                            __builder3.AddAttribute(45, "class", "flex items-center gap-2 text-xs text-muted-foreground flex-wrap");
                            __builder3.OpenElement(46, "span");
                            __builder3.AddContent(47, Summary(trigger));
                            __builder3.CloseElement();
                            // No outcome line at all until the trigger has a last outcome; a
                            // missing LastRunUtc only drops the "last:" time prefix.
                            if (trigger.LastOutcome is string outcome)
                            {
                                __builder3.AddMarkupContent(48, "<span>·</span>\n                            ");
                                __builder3.OpenElement(49, "span");
                                // The full outcome goes into the tooltip because the visible text
                                // is cut to 60 characters.
                                __builder3.AddAttribute(50, "title", outcome);
                                __builder3.AddContent(51, trigger.LastRunUtc is { } ranAt ? $"last: {ranAt.ToLocalTime():MMM d HH:mm} — " : "");
                                __builder3.AddContent(52, Truncate(outcome));
                                __builder3.CloseElement();
                            }
                            __builder3.CloseElement();
                        }));
                        __builder2.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }
        }

        /// <summary>
        /// Sends the trigger and the requested state as one tuple, matching OnToggleEnabled's
        /// (Trigger, Enabled) shape.
        /// </summary>
        Task ToggleEnabledAsync(global::BridaVan.TestCenter.Services.Trigger trigger, bool enabled) => OnToggleEnabled.InvokeAsync((trigger, enabled));
        Task EditAsync(global::BridaVan.TestCenter.Services.Trigger trigger) => OnEdit.InvokeAsync(trigger);
        Task DeleteAsync(global::BridaVan.TestCenter.Services.Trigger trigger) => OnDelete.InvokeAsync(trigger);

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<(global::BridaVan.TestCenter.Services.Trigger Trigger, bool Enabled)> OnToggleEnabled { get; set; }

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<global::BridaVan.TestCenter.Services.Trigger> OnDelete { get; set; }

        [global::Microsoft.AspNetCore.Components.Parameter]
        public EventCallback<global::BridaVan.TestCenter.Services.Trigger> OnEdit { get; set; }

        /// <summary>
        /// Reloaded on every parameter set, so a newly connected or renamed mailbox shows up on the
        /// next render. With no current project the list is empty and every email trigger reads
        /// "mailbox not connected".
        /// </summary>
        protected override void OnParametersSet()
        {
            // The selected project's integrations: lets an email trigger's row
            // name its mailbox instead of showing an id.
            _integrations = Project.Current is { } project
                ? BridaVan.Operations.Run.Engine.Configuration.IntegrationsConfig.Load(project.FullPath).Integrations
                : [];
        }

        /// <summary>
        /// Any trigger that is neither email nor file watch, clock triggers included, gets the
        /// alarm-clock icon.
        /// </summary>
        private static string Kind(Trigger trigger) => trigger switch
        {
            EmailTrigger => "mail",
            FileWatchTrigger => "folder-search",
            _ => "alarm-clock",
        };

        /// <summary>
        /// A Kind of "plan" means devices come from the plan, so the profile id is not looked up;
        /// any other kind names the profile. Unknown trigger types get an empty summary.
        /// </summary>
        private string Summary(Trigger trigger) => trigger switch
        {
            ClockTrigger clock => $"{clock.CadenceText()} · {(clock.Kind == "plan" ? "devices from plan" : DeviceName(clock.ProfileId))}",
            EmailTrigger email => $"Email · {MailboxLabel(email.IntegrationId)} · {RuleSummary(email.Match)}",
            FileWatchTrigger files => $"Files · {WatchSummary(files)} · {(files.Kind == "plan" ? "devices from plan" : DeviceName(files.ProfileId))}",
            _ => "",
        };

        /// <summary>
        /// Only enabled paths count toward the scope; the rest are reported as paused. For example,
        /// 5 paths with 3 enabled and Match other than AllWatched give "any of 3 changes · 2
        /// paused".
        /// </summary>
        private static string WatchSummary(FileWatchTrigger files)
        {
            var active = files.Paths.Count(p => p.Enabled);
            var paused = files.Paths.Count - active;
            var scope = files.Match == FileWatchMatch.All
                ? $"all {active} changed"
                : $"any of {active} changes";
            // The paused part is left out when nothing is paused, e.g. "all 4 changed".
            return paused > 0 ? $"{scope} · {paused} paused" : scope;
        }

        // Resolved live, so renaming or deleting a device profile is reflected at once,
        // and a trigger whose profile is gone reads "missing" rather than an id.
        private string DeviceName(string profileId) => DeviceProfiles.FindById(profileId)?.Name ?? "missing profile";

        /// <summary>
        /// An id with no matching integration reads "mailbox not connected"; a blank or whitespace
        /// display name falls back to the account's email address.
        /// </summary>
        private string MailboxLabel(string integrationId)
        {
            var mailbox = _integrations.FirstOrDefault(i => i.Id == integrationId);
            if (mailbox is null)
            {
                return "mailbox not connected";
            }

            return string.IsNullOrWhiteSpace(mailbox.DisplayName) ? mailbox.Account.Email : mailbox.DisplayName;
        }

        private static string RuleSummary(EmailMatchRule rule)
        {
            // A rule with no conditions matches every message, and says so instead of producing an
            // empty string.
            if (rule.Conditions.Count == 0)
            {
                return "any new mail";
            }

            // Only MatchCombinator.All joins with " and "; every other combinator value reads as "
            // or ". Two conditions give e.g. Subject contains "build" or From is "ci".
            var separator = rule.Combinator == MatchCombinator.All ? " and " : " or ";
            return string.Join(separator, rule.Conditions.Select(ConditionText));
        }

        private static string ConditionText(EmailCondition c) => $"{c.Field} {OperatorText(c.Operator)} \"{c.Value}\"";

        /// <summary>
        /// Operators not listed here fall back to the enum member's name, so a new operator still
        /// shows something readable.
        /// </summary>
        private static string OperatorText(EmailOperator op) => op switch
        {
            EmailOperator.Contains => "contains",
            EmailOperator.DoesNotContain => "does not contain",
            EmailOperator.Is => "is",
            EmailOperator.StartsWith => "starts with",
            EmailOperator.EndsWith => "ends with",
            EmailOperator.Matches => "matches",
            _ => op.ToString(),
        };

        /// <summary>
        /// Keeps the first 60 characters and adds an ellipsis: a 100-character outcome shows as 61
        /// characters. Text of 60 or fewer is unchanged.
        /// </summary>
        private static string Truncate(string text) => text.Length > 60 ? text[..60] + "…" : text;

        [Inject] private ProjectManager Project { get; set; } = default!;

        [Inject] private DeviceProfileService DeviceProfiles { get; set; } = default!;

        /// <summary>
        /// One handler cache per component instance, used for all rows rendered by this list.
        /// </summary>
        private readonly LoopHandlers _loop = new();

        [Parameter, EditorRequired]
        public IReadOnlyList<Trigger> Triggers { get; set; } = [];

        private IReadOnlyList<global::BridaVan.Operations.Run.Engine.Configuration.Integration> _integrations = [];
    }
}
#pragma warning restore 1591
