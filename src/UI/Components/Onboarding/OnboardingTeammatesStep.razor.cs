using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Models;
using BridaVan.TestCenter.Components;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.UI.Components.Onboarding;

/// <summary>
/// Onboarding page for inviting teammates to the selected workspace. Addresses
/// are collected as chips; each chip shows whether its invitation is being
/// sent, was sent, or failed, and failed ones can be retried.
/// </summary>
public class OnboardingTeammatesStep : ComponentBase
{
    private readonly LoopHandlers _loop = new();

    [Inject]
    private WorkspaceState WorkspaceState { get; set; } = null!;

    [Parameter, EditorRequired]
    public TeammateInvites Invites { get; set; } = null!;

    /// <summary>
    /// Sends one invitation to the target workspace; used when a failed
    /// invitation is retried.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<string, Task<WorkspaceInviteResult>> Invite { get; set; } = null!;

    /// <summary>
    /// Fires after the pending input or the list of invitations changes.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "w-full flex flex-col gap-6");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-center flex flex-col gap-2");
        builder.OpenComponent<CardTitle>(4);
        builder.AddComponentParameter(5, "Level", 1);
        builder.AddComponentParameter(6, "Size", CardTitleSize.Large);
        builder.AddComponentParameter(7, "Text", "Invite your teammates");
        builder.AddComponentParameter(8, "Sentence", "Work on tests together in your workspace. You can also do this later.");
        builder.CloseComponent();

        var workspace = WorkspaceState.SelectedWorkspace;
        // When no workspace is selected, the "Inviting to" line is left out and the title block
        // renders alone.
        if (workspace is not null)
        {
            builder.OpenElement(9, "p");
            builder.AddAttribute(10, "class", "text-xs text-muted-foreground truncate");
            builder.AddAttribute(11, "title", workspace.Name);
            builder.AddAttribute(12, "data-testid", "invite-workspace");
            builder.AddContent(13, "Inviting to ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "font-medium text-foreground");
            builder.AddContent(16, workspace.Name);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(17, "\n\n    ");

        builder.OpenComponent<BbField>(18);
        builder.AddComponentParameter(19, "Class", "w-full");
        builder.AddAttribute(20, "ChildContent", (RenderFragment)BuildField);
        builder.CloseComponent();

        // The failure count stays hidden while a send is in progress, so it only appears once the
        // invitations have settled. Its sequence numbers continue from the numbers used in
        // BuildField. Keep every sequence number in this component unique and fixed to its place
        // in the code, because the render diff matches frames by these numbers.
        if (Invites.FailedCount > 0 && !Invites.Sending)
        {
            builder.OpenComponent<BbAlert>(104);
            builder.AddComponentParameter(105, "Variant", AlertVariant.Warning);
            builder.AddComponentParameter(106, "role", "status");
            builder.AddComponentParameter(107, "data-testid", "invite-summary");
            builder.AddAttribute(108, "ChildContent", (RenderFragment)(alert =>
            {
                alert.OpenComponent<BbAlertDescription>(109);
                alert.AddAttribute(110, "ChildContent", (RenderFragment)(description =>
                    description.AddContent(111, Invites.FailedCount == 1
                        ? "1 invite was not sent."
                        : $"{Invites.FailedCount} invites were not sent.")));
                alert.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void BuildField(RenderTreeBuilder field)
    {
        field.OpenComponent<BbFieldLabel>(21);
        field.AddComponentParameter(22, "For", "invite-emails");
        field.AddAttribute(23, "ChildContent", (RenderFragment)(label => label.AddContent(24, "Email addresses")));
        field.CloseComponent();

        // The chip list is rendered only when at least one invitation exists, so no empty list
        // element appears.
        if (Invites.Invites.Count > 0)
        {
            field.OpenElement(25, "ul");
            field.AddAttribute(26, "class", "flex flex-col gap-1.5");
            field.AddAttribute(27, "data-testid", "invite-chips");
            foreach (var invite in Invites.Invites)
                BuildInviteRow(field, invite);
            field.CloseElement();
        }

        field.OpenElement(77, "div");
        field.AddAttribute(78, "class", "flex items-center gap-2");
        field.OpenComponent<BbInput>(79);
        field.AddComponentParameter(80, "Id", "invite-emails");
        field.AddComponentParameter(81, "Type", InputType.Email);
        field.AddComponentParameter(82, "multiple", true);
        field.AddComponentParameter(83, "autocomplete", "off");
        field.AddComponentParameter(84, "Class", "flex-1 min-w-0");
        field.AddComponentParameter(85, "Placeholder", "name@company.com, another@company.com");
        field.AddComponentParameter(86, "Value", Invites.Pending);
        // The input is locked while sending so the pending text cannot change in the middle of a
        // send.
        field.AddComponentParameter(87, "Disabled", Invites.Sending);
        // Immediate timing makes ValueChanged fire on each keystroke; OnInputAsync needs this to
        // react to separators as they are typed.
        field.AddComponentParameter(88, "UpdateTiming", UpdateTiming.Immediate);
        field.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<string>(this, OnInputAsync));
        field.AddComponentParameter(90, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        field.CloseComponent();
        field.AddMarkupContent(91, "\n            ");
        field.OpenComponent<BbButton>(92);
        field.AddComponentParameter(93, "Variant", ButtonVariant.Outline);
        // Add stays disabled for blank or whitespace-only text and while a send is in progress.
        field.AddComponentParameter(94, "Disabled", string.IsNullOrWhiteSpace(Invites.Pending) || Invites.Sending);
        field.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        field.AddAttribute(96, "ChildContent", (RenderFragment)(content => content.AddContent(97, "Add")));
        field.CloseComponent();
        field.CloseElement();

        // The list of rejected addresses replaces the comma hint, so only one of the two lines is
        // shown at a time.
        if (Invites.Invalid.Count > 0)
        {
            field.OpenElement(98, "p");
            field.AddAttribute(99, "class", "text-xs text-destructive");
            field.AddAttribute(100, "data-testid", "invite-invalid");
            field.AddContent(101, "Not an e-mail address: ");
            field.AddContent(102, string.Join(", ", Invites.Invalid));
            field.CloseElement();
        }
        else
        {
            field.AddMarkupContent(103, "<p class=\"text-xs text-muted-foreground\">Separate multiple addresses with commas.</p>");
        }
    }

    private void BuildInviteRow(RenderTreeBuilder field, TeammateInvite invite)
    {
        field.OpenElement(28, "li");
        field.AddAttribute(29, "class", "flex flex-wrap items-center gap-x-2 gap-y-0.5 text-sm");
        // The chip's state is exposed as data-state, so styles and tests can tell sending, invited
        // and failed chips apart.
        field.AddAttribute(30, "data-state", invite.State);

        field.OpenComponent<BbBadge>(31);
        field.AddComponentParameter(32, "Variant", BadgeVariant.Secondary);
        field.AddComponentParameter(33, "Class", "max-w-full min-w-0 gap-1 font-normal");
        field.AddComponentParameter(34, "title", invite.Address);
        field.AddAttribute(35, "ChildContent", (RenderFragment)(badge =>
        {
            badge.OpenElement(36, "span");
            badge.AddAttribute(37, "class", "break-all");
            badge.AddAttribute(38, "data-testid", "invite-address");
            badge.AddContent(39, invite.Address);
            badge.CloseElement();
            badge.AddMarkupContent(40, "\n                            ");
            badge.OpenComponent<BbButton>(41);
            badge.AddComponentParameter(42, "Variant", ButtonVariant.Ghost);
            badge.AddComponentParameter(43, "Size", ButtonSize.IconSmall);
            badge.AddComponentParameter(44, "Class", "h-5 w-5");
            badge.AddComponentParameter(45, "AriaLabel", "Remove " + invite.Address);
            // Each row binds its own address, so Remove and Retry act on the chip by address
            // rather than by its position in the list.
            badge.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(invite.Address, RemoveAsync)));
            badge.AddAttribute(47, "ChildContent", (RenderFragment)(icon =>
            {
                icon.OpenComponent<LucideIcon>(48);
                icon.AddComponentParameter(49, "Name", "x");
                icon.AddComponentParameter(50, "Size", 12);
                icon.CloseComponent();
            }));
            badge.CloseComponent();
        }));
        field.CloseComponent();

        switch (invite.State)
        {
            case InviteState.Sending:
                field.OpenElement(51, "span");
                field.AddAttribute(52, "class", "text-xs");
                field.OpenComponent<StatusMarker>(53);
                field.AddComponentParameter(54, "Tone", StatusTone.Running);
                field.AddComponentParameter(55, "Label", "Sending…");
                field.CloseComponent();
                field.CloseElement();
                break;
            case InviteState.Invited:
                field.OpenElement(56, "span");
                field.AddAttribute(57, "class", "text-xs");
                field.OpenComponent<StatusMarker>(58);
                field.AddComponentParameter(59, "Tone", StatusTone.Success);
                field.AddComponentParameter(60, "Label", "Invited");
                field.CloseComponent();
                field.CloseElement();
                break;
            case InviteState.Failed:
                field.OpenElement(61, "span");
                field.AddAttribute(62, "class", "inline-flex min-w-0 items-start gap-1.5 text-xs text-foreground break-words");
                field.AddAttribute(63, "data-testid", "invite-failure");
                field.OpenElement(64, "span");
                field.AddAttribute(65, "class", "mt-1 h-2 w-2 " + StatusTones.DotClass(StatusTone.Danger));
                field.AddAttribute(66, "aria-hidden", "true");
                field.CloseElement();
                field.AddMarkupContent(67, "\n                                    ");
                field.OpenElement(68, "span");
                field.AddContent(69, "Not invited: ");
                field.AddContent(70, invite.Reason);
                field.CloseElement();
                field.CloseElement();
                if (invite.Retryable)
                {
                    field.OpenComponent<TextLink>(71);
                    field.AddComponentParameter(72, "Class", "text-xs");
                    field.AddComponentParameter(73, "Disabled", Invites.Sending);
                    // The link only exists for failures marked Retryable and is disabled while any
                    // send is running, so one retry cannot overlap another send.
                    field.AddComponentParameter(74, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _loop.For<string>(invite.Address, RetryAsync)));
                    field.AddAttribute(75, "ChildContent", (RenderFragment)(link => link.AddContent(76, "Try again")));
                    field.CloseComponent();
                }
                break;
        }

        field.CloseElement();
    }

    private Task AddAsync()
    {
        Invites.AddPending();
        return OnChanged.InvokeAsync();
    }

    private Task RemoveAsync(string address)
    {
        Invites.Remove(address);
        return OnChanged.InvokeAsync();
    }

    private async Task RetryAsync(string address)
    {
        // The retry changes chip state while the call is still awaited, for example to Sending and
        // then to Invited or Failed. The callback lets each change re-render, and InvokeAsync runs
        // StateHasChanged on the renderer's context. OnChanged fires only after the retry has
        // finished.
        await Invites.RetryAsync(address, Invite, () => InvokeAsync(StateHasChanged));
        await OnChanged.InvokeAsync();
    }

    private Task OnInputAsync(string value)
    {
        // A null value is stored as an empty string, so Pending is never null for the Length and
        // IsNullOrWhiteSpace checks.
        Invites.Pending = value ?? "";
        if (Invites.Pending.Length > 0 && Invites.Pending[^1] is ' ' or ',' or ';')
            Invites.AddPending();
        return OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Only Enter commits the pending text; every other key passes through to the input.
    /// </summary>
    private Task OnKeyDownAsync(KeyboardEventArgs e) =>
        e.Key == "Enter" ? AddAsync() : Task.CompletedTask;
}
