using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.TestCenter.Services.Git;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components.Git;

/// <summary>
/// The commit composer: a message box, a "Suggest" affordance over it, and the commit button,
/// bound to a shared <see cref="GitCommitDraft" /> so every composer edits (and is cleared by)
/// the same message.
///
/// Plain <c>BbTextarea</c> + a "Suggest" button — not the AI prompt box: the box's
/// voice-dictation/TTS layering and recording/transcribing lifecycle are model-provider mechanics
/// that have no business riding a git commit message box.
/// </summary>
public class GitCommitForm : ComponentBase, IDisposable
{
    private const int MinRows = 2;
    private const int MaxRows = 6;

    private bool _generating;
    private CancellationTokenSource? _suggestCts;

    /// <summary>
    /// Whether a git operation is already in flight — disables the commit button independently of
    /// the message validity.
    /// </summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>
    /// The shared draft this form reads and writes.
    /// </summary>
    [Parameter, EditorRequired]
    public GitCommitDraft Draft { get; set; } = null!;

    /// <summary>
    /// Runs the commit with the given message. Returns <c>true</c> on success — which clears the
    /// shared draft.
    /// </summary>
    [Parameter, EditorRequired]
    public Func<string, Task<bool>> TryCommit { get; set; } = null!;

    /// <summary>
    /// The heading of an in-flight commit or switch — shown next to the commit button.
    /// </summary>
    [Parameter]
    public string? BusyLabel { get; set; }

    /// <summary>
    /// How many changes the commit would come to — what the "Suggest" hint counts.
    /// </summary>
    [Parameter]
    public int ChangeCount { get; set; }

    /// <summary>
    /// Generates the composer's "Suggest" fill from the working tree's changes. When <c>null</c>,
    /// the "Suggest" button is not shown.
    /// </summary>
    [Parameter]
    public Func<CancellationToken, Task<string>>? Suggest { get; set; }

    private bool HasChanges => ChangeCount > 0;

    /// <summary>Whether the message box holds any text at all (after trimming).</summary>
    private bool HasText => !string.IsNullOrWhiteSpace(Draft.Message);

    /// <summary>Whether the visible message is an "AI suggestion", not the developer's own words.</summary>
    private bool IsAiSuggestion => Draft.Origin == CommitDraftOrigin.AiSuggestion;

    /// <summary>
    /// Commit needs real changes and non-blank text, and is blocked during a suggestion so the
    /// committed text cannot be replaced mid-flight.
    /// </summary>
    private bool CanCommit => !Busy && !_generating && HasChanges && HasText;

    private bool CanSuggest => !Busy && !_generating && HasChanges;

    /// <summary>
    /// "Clear" only does something on a non-empty message — and never mid-suggest, since a fill
    /// landing over a freshly cleared box would undo it.
    /// </summary>
    private bool CanClear => !_generating && Draft.Message.Length > 0;

    /// <summary>The review warning — a model's words, not the developer's.</summary>
    private bool ShowsReviewWarning => IsAiSuggestion && HasText;

    /// <summary>Grows with the message (one row per line, capped).</summary>
    private int Rows => Math.Clamp(Draft.Message.Count(c => c == '\n') + 1, MinRows, MaxRows);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "px-3 pb-2.5 border-t border-border pt-2.5");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "relative");

        builder.OpenComponent<BbTextarea>(4);
        builder.AddComponentParameter(5, "rows", Rows);
        builder.AddComponentParameter(6, "Placeholder", "Commit message…");
        builder.AddComponentParameter(7, "AriaLabel", "Commit message");
        builder.AddComponentParameter(8, "Disabled", _generating);
        // Immediate updates keep the draft, Rows and the button states in step with each
        // keystroke.
        builder.AddComponentParameter(9, "UpdateTiming", UpdateTiming.Immediate);
        // Right padding makes room for the Suggest button laid over the textarea's top-right
        // corner.
        builder.AddComponentParameter(10, "Class", "resize-none " + (Suggest is null ? "" : "pr-10"));
        builder.AddComponentParameter(11, "Value", Draft.Message);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnMessageInput));
        builder.CloseComponent();

        if (Suggest is not null)
        {
            RenderFragment suggestContent = content =>
            {
                if (_generating)
                {
                    content.OpenComponent<BbSpinner>(22);
                    content.AddComponentParameter(23, "Size", SpinnerSize.Small);
                    content.CloseComponent();
                    return;
                }

                content.OpenComponent<LucideIcon>(24);
                content.AddComponentParameter(25, "Name", "sparkles");
                content.AddComponentParameter(26, "Size", 14);
                content.CloseComponent();
            };

            builder.OpenComponent<BbButton>(13);
            builder.AddComponentParameter(14, "Variant", ButtonVariant.Outline);
            builder.AddComponentParameter(15, "Size", ButtonSize.IconSmall);
            builder.AddComponentParameter(16, "Class", "absolute top-2 right-2 h-7 w-7 text-primary " + (IsAiSuggestion ? "bg-primary/10" : ""));
            builder.AddComponentParameter(17, "Disabled", !CanSuggest);
            builder.AddComponentParameter(18, "title", IsAiSuggestion ? "Write another suggestion" : "Suggest a commit message from your changes");
            builder.AddComponentParameter(19, "aria-label", "Suggest a commit message");
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SuggestAsync));
            builder.AddAttribute(21, "ChildContent", suggestContent);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.AddMarkupContent(27, "\n\n    ");

        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "mt-1.5 h-6 flex items-center justify-between gap-2 text-xs text-muted-foreground");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "min-w-0");
        if (_generating)
        {
            builder.AddMarkupContent(32, "<span>Writing a message from your changes…</span>");
        }
        else if (ShowsReviewWarning)
        {
            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "role", "note");
            builder.AddAttribute(35, "class", "text-xs");
            builder.OpenComponent<StatusMarker>(36);
            builder.AddComponentParameter(37, "Tone", StatusTone.Warning);
            builder.AddComponentParameter(38, "Label", "AI suggestion · please review before committing");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Suggest is not null && HasChanges && string.IsNullOrWhiteSpace(Draft.Message))
        {
            builder.OpenElement(39, "span");
            builder.AddAttribute(40, "class", "inline-flex items-center gap-1.5");
            builder.OpenComponent<LucideIcon>(41);
            builder.AddComponentParameter(42, "Name", "sparkles");
            builder.AddComponentParameter(43, "Size", 12);
            builder.CloseComponent();
            builder.AddMarkupContent(44, "\n                    Generate a message from your ");
            builder.AddContent(45, ChangeCount);
            builder.AddContent(46, " ");
            // Singular only for exactly one change, e.g. "1 change" but "0 changes" never shows
            // since HasChanges is required.
            builder.AddContent(47, ChangeCount == 1 ? "change" : "changes");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (CanClear)
        {
            RenderFragment clearContent = content =>
            {
                content.OpenComponent<LucideIcon>(55);
                content.AddComponentParameter(56, "Name", "x");
                content.AddComponentParameter(57, "Size", 12);
                content.AddComponentParameter(58, "Class", "mr-1");
                content.CloseComponent();
                content.AddMarkupContent(59, "\n                Clear\n            ");
            };

            builder.OpenComponent<BbButton>(48);
            builder.AddComponentParameter(49, "Variant", ButtonVariant.Ghost);
            builder.AddComponentParameter(50, "Size", ButtonSize.Default);
            builder.AddComponentParameter(51, "Class", "h-6 px-2 text-xs text-muted-foreground shrink-0");
            builder.AddComponentParameter(52, "title", "Clear the commit message");
            builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddAttribute(54, "ChildContent", clearContent);
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.AddMarkupContent(60, "\n\n    ");

        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "mt-1.5 flex items-center justify-between gap-2");

        RenderFragment commitContent = content =>
        {
            content.OpenComponent<LucideIcon>(70);
            content.AddComponentParameter(71, "Name", "check");
            content.AddComponentParameter(72, "Size", 13);
            content.AddComponentParameter(73, "Class", "mr-1.5");
            content.CloseComponent();
            content.AddMarkupContent(74, "\n            Commit all\n        ");
        };

        builder.OpenComponent<BbButton>(63);
        builder.AddComponentParameter(64, "Variant", ButtonVariant.Default);
        builder.AddComponentParameter(65, "Size", ButtonSize.Default);
        builder.AddComponentParameter(66, "Class", "h-7 text-xs");
        builder.AddComponentParameter(67, "Disabled", !CanCommit);
        builder.AddComponentParameter(68, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CommitAsync));
        builder.AddAttribute(69, "ChildContent", commitContent);
        builder.CloseComponent();

        if (BusyLabel is not null)
        {
            builder.OpenElement(75, "span");
            builder.AddAttribute(76, "class", "text-xs text-muted-foreground");
            builder.AddContent(77, BusyLabel);
            builder.AddMarkupContent(78, "…");
            builder.CloseElement();
        }

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Fills the message box from <see cref="Suggest" /> and marks it as an AI suggestion.
    /// </summary>
    private async Task SuggestAsync()
    {
        // Re-checks the guard because the click can arrive after the button's disabled state was
        // rendered.
        if (Suggest is null || !CanSuggest)
        {
            return;
        }

        // The draft is captured before the await, so the suggestion lands on the draft that was
        // current when it was requested, even if the Draft parameter changes meanwhile.
        var draft = Draft;
        // Setting this before the await disables the textarea, Clear, Suggest and Commit, so
        // nothing the user types can be overwritten by the fill.
        _generating = true;
        using var cts = new CancellationTokenSource();
        try
        {
            // Stored only for the lifetime of this call so Dispose can cancel a suggestion still
            // in flight; the using disposes it once the call ends.
            _suggestCts = cts;
            var message = await Suggest(cts.Token);
            // A null result leaves the message and its origin untouched rather than blanking the
            // box.
            if (message is not null)
            {
                draft.Message = message;
                draft.Origin = CommitDraftOrigin.AiSuggestion;
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so a throwing Suggest never leaves
            // the form locked in the generating state.
            _generating = false;
            _suggestCts = null;
        }
    }

    private void Clear()
    {
        Draft.Clear();
    }

    /// <summary>
    /// A keystroke in the message box: hands the typed text to the shared draft.
    /// </summary>
    private void OnMessageInput(string? message)
    {
        // A null value from the textarea is stored as an empty string, which keeps Message
        // non-null for Length, Count and Trim elsewhere.
        Draft.Edit(message ?? string.Empty);
    }

    private async Task CommitAsync()
    {
        // Guarded again so a stale click cannot commit while busy, while generating, with no
        // changes or with a blank message.
        if (!CanCommit)
        {
            return;
        }

        // The message is trimmed before committing; the draft is cleared only when the commit
        // reports success, so a failed commit keeps the text for another try.
        if (await TryCommit(Draft.Message.Trim()))
        {
            Draft.Clear();
        }
    }

    public void Dispose()
    {
        // Cancels a suggestion still running when the component goes away; the null-conditional
        // covers the case where none is in flight.
        _suggestCts?.Cancel();
    }
}
