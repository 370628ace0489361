/*
 * A modal Blazor dialog that previews a ZIP update against the open project and then applies it.
 * On the Choose screen a typed or browsed path goes to ReadAsync, which runs ProjectUpdate.Read in
 * the background and leaves either a plan or an error in shared fields. The Review screen renders
 * that plan as count tiles, path groups, skipped entries, a Git warning and a footer, and
 * ApplyAsync writes it through ProjectUpdate.ApplyAsync. _step decides which screen
 * BuildRenderTree shows, and Review can only be reached once a plan exists. CloseAsync resets the
 * shared fields so the next opening starts empty, but it refuses to close while an apply is
 * running.
 */
using BridaVan.TestCenter.Services;
using BridaVan.TestCenter.Services.Transfer;
using BlazorBlueprint.Components;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.TestCenter.Components;

/// <summary>
/// Applies an update ZIP to the current Project. Two screens: <i>Choose</i> names
/// the file and explains the import, <i>Review</i> shows the list of changes
/// before anything is written. The read runs in the background so the dialog can
/// report that it is working.
/// </summary>
public class ApplyUpdateDialog : ComponentBase
{
	/// <summary>
	/// Applying is set only by ApplyAsync. BuildRenderTree shows the review screen for both Review
	/// and Applying, so the list stays visible with its buttons disabled while files are written.
	/// </summary>
	private enum UpdateStep { Choose, Review, Applying }

	/// <summary>
	/// The path text after ReadAsync has trimmed it, removed surrounding quotes and expanded ~. It
	/// is echoed back into the input, so the field shows the normalized form. CloseAsync clears it.
	/// </summary>
	private string _path = string.Empty;
	/// <summary>
	/// This starts as Choose, the enum's first member, so a new dialog opens on the Choose screen.
	/// CloseAsync and a successful apply both return it to Choose.
	/// </summary>
	private UpdateStep _step;
	/// <summary>
	/// This is set only when the latest read succeeds, and it stays null after an error or an empty
	/// path. While it is null the Review button is disabled and ReviewStep renders nothing.
	/// </summary>
	private ProjectUpdatePlan? _plan;
	/// <summary>
	/// Both screens share this field. A read failure shows on Choose and an apply failure shows on
	/// Review. ReadAsync and ApplyAsync both clear it before they start.
	/// </summary>
	private string? _error;
	/// <summary>
	/// While this is true, the Choose screen shows a spinner instead of the error or found line,
	/// and the Review button stays disabled.
	/// </summary>
	private bool _reading;
	/// Counts the reads started, so a read that a newer path replaced while it ran leaves the dialog to the newer one.
	private int _reads;

	/// <summary>
	/// Caps the paths rendered in each change group. For example, 250 added files render 200 list
	/// items and then "and 50 more".
	/// </summary>
	private const int ShownPerGroup = 200;

	/// <summary>
	/// Project supplies Current, which gives the name and FullPath used for reading, and Context,
	/// whose Git snapshot feeds the uncommitted-changes warning.
	/// </summary>
	[Inject] private ToastService Toast { get; set; } = default!;
	[Inject] private IOpenFilePicker FilePicker { get; set; } = default!;
	[Inject] private ProjectManager Project { get; set; } = default!;

	/// <summary>
	/// When this is false, BuildRenderTree emits nothing. CloseAsync sets it to false locally and
	/// reports the change through OpenChanged.
	/// </summary>
	[Parameter] public bool Open { get; set; }
	[Parameter] public EventCallback<bool> OpenChanged { get; set; }

	/// <summary>
	/// Holds the outer overlay div, which has tabindex -1 so it can take focus. Focusing it lets
	/// the Escape handler receive keys even before the user clicks inside the dialog.
	/// </summary>
	private ElementReference _overlay;
	/// <summary>
	/// Records the step whose overlay was last focused. It is null while the dialog is closed, so
	/// every new opening focuses the overlay again.
	/// </summary>
	private UpdateStep? _focusedStep;

	/// <summary>
	/// These color classes are shared by the count tiles and the group headers, so each change kind
	/// has the same color in both places.
	/// </summary>
	private const string AddedDot = "bg-emerald-500";
	private const string ChangedDot = "bg-blue-500";
	private const string DeletedDot = "bg-destructive";

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		if (Open)
		{
			// The outer div is the full-screen backdrop. It carries the dialog ARIA attributes,
			// the close-on-click handler and the Escape handler.
			__builder.OpenElement(0, "div");
			__builder.AddAttribute(1, "class", "fixed inset-0 z-50 flex items-center justify-center bg-black/40 backdrop-blur-sm");
			__builder.AddAttribute(2, "role", "dialog");
			__builder.AddAttribute(3, "aria-modal", "true");
			__builder.AddAttribute(4, "aria-labelledby", "apply-update-title");
			__builder.AddAttribute(5, "tabindex", "-1");
			// A click on the backdrop closes the dialog. While an apply runs, CloseAsync ignores
			// the click.
			__builder.AddAttribute<MouseEventArgs>(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CloseAsync)));
			// Key presses from focused buttons and the input bubble up to this handler, so Escape
			// closes the dialog from anywhere inside it.
			__builder.AddAttribute<KeyboardEventArgs>(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, async delegate(KeyboardEventArgs e)
			{
				if (e.Key == "Escape")
				{
					await CloseAsync();
				}
			}));
			__builder.AddElementReferenceCapture(8, delegate(ElementReference __value)
			{
				_overlay = __value;
			});
			__builder.OpenElement(9, "div");
			__builder.AddAttribute(10, "class", "w-full mx-4 rounded-lg border bg-card shadow-xl flex flex-col");
			__builder.AddAttribute(11, "style", "max-width: 600px; max-height: 85vh");
			// Stops clicks inside the panel from bubbling to the backdrop's onclick. Without it,
			// every button click or click in the input would also close the dialog.
			__builder.AddEventStopPropagationAttribute(12, "onclick", value: true);
			// Any step other than Choose, including Applying, renders the review screen.
			if (_step == UpdateStep.Choose)
			{
				__builder.AddContent(13, ChooseStep);
			}
			else
			{
				__builder.AddContent(14, ReviewStep);
			}
			__builder.CloseElement();
			__builder.CloseElement();
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// Forgetting the focused step on close means that reopening the dialog, even on the same
		// step, focuses the overlay again.
		if (!Open)
		{
			_focusedStep = null;
			return;
		}
		// Refocus the overlay once per step, never on every render: re-focusing on
		// each re-render would steal focus back from the buttons the user is
		// tabbing through.
		if (_focusedStep is { } seen && seen == _step)
		{
			return;
		}
		// The step is recorded before the await, so a render that happens during FocusAsync does
		// not start a second focus call.
		_focusedStep = _step;
		await _overlay.FocusAsync();
	}

	private RenderFragment ChooseStep => __builder =>
	{
		__builder.OpenElement(15, "header");
		__builder.AddAttribute(16, "class", "px-5 pt-4 flex items-start gap-3 shrink-0");
		__builder.OpenElement(17, "div");
		__builder.AddAttribute(18, "class", "flex-1 min-w-0 flex flex-col gap-1");
		__builder.AddMarkupContent(19, "<h2 id=\"apply-update-title\" class=\"text-base font-semibold\">Apply an update</h2>\n                ");
		__builder.OpenElement(20, "p");
		__builder.AddAttribute(21, "class", "text-sm text-muted-foreground");
		__builder.AddMarkupContent(22, "\n                    Brings changes from a ZIP file into ");
		__builder.OpenElement(23, "strong");
		__builder.AddAttribute(24, "class", "font-semibold text-foreground");
		// If no project is open, Current is null and the name renders as nothing.
		__builder.AddContent(25, Project.Current?.Name);
		__builder.CloseElement();
		__builder.AddMarkupContent(26, ".\n                ");
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(27, "\n        ");
		__builder.OpenElement(28, "div");
		__builder.AddAttribute(29, "class", "px-5 py-4 flex flex-col gap-4 overflow-y-auto");
		__builder.OpenElement(30, "label");
		__builder.AddAttribute(31, "class", "flex flex-col gap-1.5");
		__builder.AddMarkupContent(32, "<span class=\"text-sm font-semibold\">Update file</span>\n                ");
		__builder.OpenElement(33, "span");
		__builder.AddAttribute(34, "class", "flex gap-2");
		__builder.OpenElement(35, "input");
		__builder.AddAttribute(36, "type", "text");
		__builder.AddAttribute(37, "class", "flex-1 min-w-0 h-9 px-2.5 text-xs font-mono border border-input rounded-md bg-background text-foreground outline-none focus:border-ring focus:ring-2 focus:ring-ring/20");
		__builder.AddAttribute(38, "placeholder", "Path to the update's .zip file");
		__builder.AddAttribute(39, "value", _path);
		// Each committed edit of the field starts a new read. The raw text passes through
		// ReadAsync's normalization, and the field then shows the result.
		__builder.AddAttribute<ChangeEventArgs>(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => ReadAsync(e.Value?.ToString())));
		__builder.CloseElement();
		// The Browse button appears only where the picker reports that it can show a native
		// dialog. Otherwise the path has to be typed.
		if (FilePicker.SupportsDialog)
		{
			__builder.OpenComponent<BbButton>(41);
			__builder.AddComponentParameter(42, "Variant", ButtonVariant.Outline);
			__builder.AddComponentParameter(43, "Size", ButtonSize.Sm);
			__builder.AddComponentParameter(44, "Class", "h-9");
			__builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(BrowseAsync)));
			__builder.AddAttribute(46, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
			{
				__builder2.AddMarkupContent(47, "Browse…");
			});
			__builder.CloseComponent();
		}
		__builder.CloseElement();
		__builder.CloseElement();
		// The status line shows at most one thing, in this order: the spinner, then the read
		// error, then the found summary. ReadAsync clears the plan and error when a read starts.
		if (_reading)
		{
			__builder.OpenElement(48, "div");
			__builder.AddAttribute(49, "class", "flex items-center gap-2 text-xs text-muted-foreground");
			__builder.OpenComponent<LucideIcon>(50);
			__builder.AddComponentParameter(51, "Name", "loader-circle");
			__builder.AddComponentParameter(52, "Size", 13);
			__builder.AddComponentParameter(53, "Class", "animate-spin shrink-0");
			__builder.CloseComponent();
			__builder.AddMarkupContent(54, "\n                    ");
			__builder.AddMarkupContent(55, "<span>Reading the update…</span>");
			__builder.CloseElement();
		}
		else if (_error != null)
		{
			__builder.OpenElement(56, "div");
			__builder.AddAttribute(57, "class", "text-xs text-destructive bg-destructive/10 rounded-md px-3 py-2");
			__builder.AddContent(58, _error);
			__builder.CloseElement();
		}
		else if (_plan != null)
		{
			__builder.OpenElement(59, "div");
			__builder.AddAttribute(60, "class", "flex items-center gap-1.5 text-xs text-emerald-700");
			__builder.OpenComponent<LucideIcon>(61);
			__builder.AddComponentParameter(62, "Name", "check");
			__builder.AddComponentParameter(63, "Size", 14);
			__builder.AddComponentParameter(64, "Class", "shrink-0");
			__builder.CloseComponent();
			__builder.AddMarkupContent(65, "\n                    ");
			__builder.OpenElement(66, "span");
			__builder.AddContent(67, FoundText(_plan));
			__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.AddMarkupContent(68, "<div class=\"flex flex-col gap-1.5 text-sm text-muted-foreground leading-relaxed\"><span class=\"font-semibold text-foreground\">What an update does</span>\n                <span>It adds new files to your project and replaces files that changed. It removes the files the update lists for deletion.</span>\n                <span>Your runs, reports and app settings stay as they are.</span>\n                <span>Nothing changes until you confirm the list on the next screen.</span></div>");
		__builder.CloseElement();
		__builder.AddMarkupContent(69, "\n        ");
		__builder.OpenElement(70, "footer");
		__builder.AddAttribute(71, "class", "px-5 py-3 border-t border-border flex justify-end gap-2 shrink-0 bg-muted/30");
		__builder.OpenComponent<BbButton>(72);
		__builder.AddComponentParameter(73, "Variant", ButtonVariant.Ghost);
		__builder.AddComponentParameter(74, "Size", ButtonSize.Sm);
		__builder.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CloseAsync)));
		__builder.AddAttribute(76, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
		{
			__builder2.AddContent(77, "Cancel");
		});
		__builder.CloseComponent();
		__builder.AddMarkupContent(78, "\n            ");
		__builder.OpenComponent<BbButton>(79);
		__builder.AddComponentParameter(80, "Variant", ButtonVariant.Default);
		__builder.AddComponentParameter(81, "Size", ButtonSize.Sm);
		// Review stays disabled until a plan exists and no read is running. Clicking it only
		// switches _step and does not read the archive again.
		__builder.AddComponentParameter(82, "Disabled", _plan == null || _reading);
		__builder.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
		{
			_step = UpdateStep.Review;
		}));
		__builder.AddAttribute(84, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
		{
			__builder2.AddMarkupContent(85, "\n                Review changes\n                ");
			__builder2.OpenComponent<LucideIcon>(86);
			__builder2.AddComponentParameter(87, "Name", "arrow-right");
			__builder2.AddComponentParameter(88, "Size", 13);
			__builder2.AddComponentParameter(89, "Class", "ml-1.5");
			__builder2.CloseComponent();
		});
		__builder.CloseComponent();
		__builder.CloseElement();
	};

	private RenderFragment ReviewStep => __builder =>
	{
		// _plan is read once into a local, so all four parts render from the same plan. If no plan
		// is set, the screen renders nothing.
		var plan = _plan;
		if (plan == null)
		{
			return;
		}
		__builder.AddContent(90, ReviewHeader(plan));
		__builder.AddContent(91, ReviewList(plan));
		__builder.AddContent(92, ReviewNotices);
		__builder.AddContent(93, ReviewFooter(plan));
	};

	/// <summary>
	/// The archive's file name and one tile per change kind: the number the dialog
	/// promises ("files added, replaced, removed") before it is asked to apply.
	/// </summary>
	private static RenderFragment ReviewHeader(ProjectUpdatePlan plan) => __builder =>
	{
		__builder.OpenElement(94, "header");
		__builder.AddAttribute(95, "class", "px-5 pt-4 pb-3 flex flex-col gap-3 border-b border-border shrink-0");
		__builder.OpenElement(96, "div");
		__builder.AddAttribute(97, "class", "flex items-center justify-between gap-3");
		__builder.AddMarkupContent(98, "<h2 id=\"apply-update-title\" class=\"text-base font-semibold\">Review the update</h2>\n                ");
		__builder.OpenElement(99, "span");
		__builder.AddAttribute(100, "class", "text-xs font-mono text-muted-foreground truncate");
		__builder.AddAttribute(101, "title", plan.ArchivePath);
		// Only the file name is shown, and the full archive path is kept in the tooltip.
		__builder.AddContent(102, Path.GetFileName(plan.ArchivePath));
		__builder.CloseElement();
		__builder.CloseElement();
		__builder.AddMarkupContent(103, "\n            ");
		__builder.OpenElement(104, "div");
		__builder.AddAttribute(105, "class", "grid grid-cols-3 gap-2");
		// The tiles use the same three plan.Count calls as the success toast in ApplyAsync, so the
		// promised numbers and the reported numbers match.
		__builder.AddContent(106, CountTile(plan.Count(UpdateChangeKind.Added), "added", AddedDot));
		__builder.AddMarkupContent(107, "\n                ");
		__builder.AddContent(108, CountTile(plan.Count(UpdateChangeKind.Changed), "changed", ChangedDot));
		__builder.AddMarkupContent(109, "\n                ");
		__builder.AddContent(110, CountTile(plan.Count(UpdateChangeKind.Deleted), "deleted", DeletedDot));
		__builder.CloseElement();
		__builder.CloseElement();
	};

	/// <summary>
	/// The three change groups (each shows up to <see cref="ShownPerGroup"/> paths),
	/// then what was left out of the update and why.
	/// </summary>
	private static RenderFragment ReviewList(ProjectUpdatePlan plan) => __builder =>
	{
		__builder.OpenElement(111, "div");
		__builder.AddAttribute(112, "class", "px-3 py-2 flex flex-col gap-1 overflow-y-auto");
		__builder.AddContent(113, Group(plan, UpdateChangeKind.Added, "Added", AddedDot));
		__builder.AddMarkupContent(114, "\n            ");
		__builder.AddContent(115, Group(plan, UpdateChangeKind.Changed, "Changed", ChangedDot));
		__builder.AddMarkupContent(116, "\n            ");
		__builder.AddContent(117, Group(plan, UpdateChangeKind.Deleted, "Deleted", DeletedDot));
		// The up-to-date line appears only when at least one file matched. For example, 1 gives "1
		// file is already up to date" and 3 gives "3 files are already up to date".
		if (plan.Unchanged > 0)
		{
			__builder.OpenElement(118, "p");
			__builder.AddAttribute(119, "class", "px-2 py-1 text-xs text-muted-foreground");
			__builder.AddContent(120, Count(plan.Unchanged, "file is", "files are"));
			__builder.AddContent(121, " already up to date.");
			__builder.CloseElement();
		}
		// Skipped entries sit in a collapsed details element. Each entry shows its path and
		// reason, and unlike the change groups, this list has no cap.
		if (plan.Skipped.Count > 0)
		{
			__builder.OpenElement(122, "details");
			__builder.AddAttribute(123, "class", "px-2 py-1 text-xs text-muted-foreground");
			__builder.OpenElement(124, "summary");
			__builder.AddAttribute(125, "class", "cursor-pointer");
			__builder.AddContent(126, Count(plan.Skipped.Count, "entry is", "entries are"));
			__builder.AddContent(127, " left alone");
			__builder.CloseElement();
			__builder.AddMarkupContent(128, "\n                    ");
			__builder.OpenElement(129, "ul");
			__builder.AddAttribute(130, "class", "mt-1 pl-4 flex flex-col gap-0.5");
			foreach (var entry in plan.Skipped)
			{
				__builder.OpenElement(131, "li");
				__builder.OpenElement(132, "span");
				__builder.AddAttribute(133, "class", "font-mono");
				__builder.AddContent(134, entry.Path);
				__builder.CloseElement();
				__builder.AddContent(135, " ");
				__builder.AddContent(136, entry.Reason);
				__builder.CloseElement();
			}
			__builder.CloseElement();
			__builder.CloseElement();
		}
		__builder.CloseElement();
	};

	private RenderFragment ReviewNotices => __builder =>
	{
		// A positive count appears only when Project.Context has a Git snapshot of a repository,
		// as UncommittedChanges checks.
		var uncommitted = UncommittedChanges();
		if (uncommitted > 0)
		{
			__builder.OpenElement(137, "div");
			__builder.AddAttribute(138, "class", "mx-5 mb-3 flex items-start gap-2 px-3 py-2 rounded-md bg-amber-50 border border-amber-300 text-xs text-amber-900");
			__builder.OpenComponent<LucideIcon>(139);
			__builder.AddComponentParameter(140, "Name", "triangle-alert");
			__builder.AddComponentParameter(141, "Size", 14);
			__builder.AddComponentParameter(142, "Class", "shrink-0 mt-0.5");
			__builder.CloseComponent();
			__builder.AddMarkupContent(143, "\n                ");
			__builder.OpenElement(144, "span");
			__builder.AddContent(145, "This project has ");
			__builder.AddContent(146, Count(uncommitted, "uncommitted change", "uncommitted changes"));
			__builder.AddContent(147, " in Git. Commit them first if you want to be able to undo this update.");
			__builder.CloseElement();
			__builder.CloseElement();
		}
		// On this screen the error comes from ApplyAsync, which returns to Review with the message
		// set.
		if (_error != null)
		{
			__builder.OpenElement(148, "div");
			__builder.AddAttribute(149, "class", "mx-5 mb-3 text-xs text-destructive bg-destructive/10 rounded-md px-3 py-2");
			__builder.AddContent(150, _error);
			__builder.CloseElement();
		}
	};

	private RenderFragment ReviewFooter(ProjectUpdatePlan plan) => __builder =>
	{
		// While Applying, Back, Cancel and Apply are all disabled, so the user cannot leave or
		// apply twice until ApplyAsync has finished.
		var busy = _step == UpdateStep.Applying;
		__builder.OpenElement(151, "footer");
		__builder.AddAttribute(152, "class", "px-5 py-3 border-t border-border flex items-center justify-between gap-2 shrink-0 bg-muted/30");
		__builder.OpenComponent<BbButton>(153);
		__builder.AddComponentParameter(154, "Variant", ButtonVariant.Ghost);
		__builder.AddComponentParameter(155, "Size", ButtonSize.Sm);
		__builder.AddComponentParameter(156, "Disabled", busy);
		__builder.AddComponentParameter(157, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
		{
			// Back keeps _plan, so the Review button on the Choose screen is enabled again without
			// a new read.
			_step = UpdateStep.Choose;
		}));
		__builder.AddAttribute(158, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
		{
			__builder2.OpenComponent<LucideIcon>(159);
			__builder2.AddComponentParameter(160, "Name", "arrow-left");
			__builder2.AddComponentParameter(161, "Size", 13);
			__builder2.AddComponentParameter(162, "Class", "mr-1.5");
			__builder2.CloseComponent();
			__builder2.AddMarkupContent(163, "\n                Back\n            ");
		});
		__builder.CloseComponent();
		__builder.AddMarkupContent(164, "\n            ");
		__builder.OpenElement(165, "span");
		__builder.AddAttribute(166, "class", "flex gap-2");
		__builder.OpenComponent<BbButton>(167);
		__builder.AddComponentParameter(168, "Variant", ButtonVariant.Ghost);
		__builder.AddComponentParameter(169, "Size", ButtonSize.Sm);
		__builder.AddComponentParameter(170, "Disabled", busy);
		__builder.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(CloseAsync)));
		__builder.AddAttribute(172, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
		{
			__builder2.AddContent(173, "Cancel");
		});
		__builder.CloseComponent();
		__builder.AddMarkupContent(174, "\n                ");
		__builder.OpenComponent<BbButton>(175);
		__builder.AddComponentParameter(176, "Variant", ButtonVariant.Default);
		__builder.AddComponentParameter(177, "Size", ButtonSize.Sm);
		// A plan with no changes keeps Apply disabled, and its label then reads "Nothing to
		// change".
		__builder.AddComponentParameter(178, "Disabled", busy || plan.Changes.Count == 0);
		__builder.AddComponentParameter(179, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(ApplyAsync)));
		__builder.AddAttribute(180, "ChildContent", (RenderFragment)delegate(RenderTreeBuilder __builder2)
		{
			__builder2.AddContent(181, ApplyLabel(plan));
		});
		__builder.CloseComponent();
		__builder.CloseElement();
		__builder.CloseElement();
	};

	/// <summary>
	/// Picks the singular form only for exactly 1. For example, Count(1, "deletion", "deletions")
	/// gives "1 deletion", while 0 and 2 give "0 deletions" and "2 deletions".
	/// </summary>
	private static string Count(int count, string one, string many) => $"{count} {(count == 1 ? one : many)}";

	/// <summary>One number only, because the review list below spells out the paths.</summary>
	private static RenderFragment CountTile(int count, string label, string dot) => __builder =>
	{
		__builder.OpenElement(182, "div");
		__builder.AddAttribute(183, "class", "px-3 py-2 rounded-lg border border-border bg-muted/30");
		__builder.OpenElement(184, "div");
		__builder.AddAttribute(185, "class", "text-xl font-semibold tabular-nums");
		__builder.AddContent(186, count);
		__builder.CloseElement();
		__builder.AddMarkupContent(187, "\n            ");
		__builder.OpenElement(188, "div");
		__builder.AddAttribute(189, "class", "flex items-center gap-1.5 text-xs text-muted-foreground");
		__builder.OpenElement(190, "span");
		// The dot class is appended to the shared small-square classes, so only the color differs
		// between tiles.
		__builder.AddAttribute(191, "class", "w-2 h-2 rounded-sm " + dot);
		__builder.CloseElement();
		__builder.AddContent(192, label);
		__builder.CloseElement();
		__builder.CloseElement();
	};

	private static RenderFragment Group(ProjectUpdatePlan plan, UpdateChangeKind kind, string title, string dot) => __builder =>
	{
		// Paths are collected into a list once so they can be counted and then capped. A kind with
		// no changes renders no group at all.
		var paths = plan.Of(kind).Select(c => c.Path).ToList();
		if (paths.Count == 0)
		{
			return;
		}
		__builder.OpenElement(193, "details");
		// Groups start expanded, while the skipped list in ReviewList starts collapsed.
		__builder.AddAttribute(194, "open");
		__builder.OpenElement(195, "summary");
		__builder.AddAttribute(196, "class", "cursor-pointer flex items-center gap-2 px-2 py-1.5 text-sm font-semibold");
		__builder.OpenElement(197, "span");
		__builder.AddAttribute(198, "class", "w-2 h-2 rounded-sm " + dot);
		__builder.CloseElement();
		__builder.AddContent(199, title);
		__builder.AddContent(200, " (");
		// The header shows the full count, not the capped count. So a group of 250 reads "(250)"
		// even though it lists only 200 paths.
		__builder.AddContent(201, paths.Count);
		__builder.AddMarkupContent(202, ")\n            ");
		__builder.CloseElement();
		__builder.AddMarkupContent(203, "\n            ");
		__builder.OpenElement(204, "ul");
		__builder.AddAttribute(205, "class", "pl-6 pb-1.5 flex flex-col gap-0.5 text-xs font-mono text-muted-foreground");
		foreach (var path in paths.Take(ShownPerGroup))
		{
			__builder.OpenElement(206, "li");
			__builder.AddAttribute(207, "class", "truncate");
			__builder.AddAttribute(208, "title", path);
			__builder.AddContent(209, path);
			__builder.CloseElement();
		}
		// Reports how many paths the cap hid. For 250 paths, it shows "and 50 more".
		if (paths.Count > ShownPerGroup)
		{
			__builder.OpenElement(210, "li");
			__builder.AddAttribute(211, "class", "font-sans");
			__builder.AddContent(212, "and ");
			__builder.AddContent(213, paths.Count - ShownPerGroup);
			__builder.AddContent(214, " more");
			__builder.CloseElement();
		}
		__builder.CloseElement();
		__builder.CloseElement();
	};

	/// <summary>
	/// Describes what the archive contains, using FilesInUpdate and DeletionsListed rather than the
	/// computed changes, for example "12 project files, 1 deletion listed". Files that are already
	/// up to date count here but not on Review.
	/// </summary>
	private static string FoundText(ProjectUpdatePlan plan) =>
		$"{Count(plan.FilesInUpdate, "project file", "project files")}, {Count(plan.DeletionsListed, "deletion", "deletions")} listed";

	/// <summary>
	/// For example, 3 changes give "Apply 3 changes", 1 gives "Apply 1 change", and 0 gives
	/// "Nothing to change". During Applying the label is "Applying…" whatever the count.
	/// </summary>
	private string ApplyLabel(ProjectUpdatePlan plan)
	{
		if (_step == UpdateStep.Applying)
		{
			return "Applying…";
		}
		var changes = plan.Changes.Count;
		return changes == 0 ? "Nothing to change" : $"Apply {changes} " + (changes == 1 ? "change" : "changes");
	}

	/// <summary>The uncommitted changes in the project's Git repository, or 0 when
	/// there is no repository.</summary>
	private int UncommittedChanges()
	{
		// Gives 0 when there is no context, no snapshot, or the snapshot is not a repository.
		// Otherwise it counts the snapshot's file entries.
		var snapshot = Project.Context?.Git.Snapshot;
		return snapshot is not null && snapshot.IsRepo ? snapshot.Files.Count : 0;
	}

	private async Task BrowseAsync()
	{
		// The picker is limited to ZIP files and opens in the folder chosen by InitialDirectory.
		var path = await FilePicker.PickFileAsync(FileTypeFilter.Zip, InitialDirectory());
		// A null result, such as a cancelled picker, leaves the field, plan and error as they
		// were. A chosen file goes through the same ReadAsync as a typed path.
		if (path is not null)
		{
			await ReadAsync(path);
		}
	}

	/// <summary>
	/// Where the native picker should open first: the folder of whatever is in the
	/// field, else Downloads, where downloaded updates tend to live. Falls back to
	/// the system default when none of those exist.
	/// </summary>
	private string? InitialDirectory()
	{
		// A bare file name gives an empty folder and an empty field gives none, so the Length
		// check falls through to Downloads in both cases.
		var current = Path.GetDirectoryName(_path);
		if (current is { Length: > 0 } && Directory.Exists(current))
		{
			return current;
		}
		var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
		return Directory.Exists(downloads) ? downloads : null;
	}

	/// <summary>
	/// Reads the plan in the background, so the dialog can report it is working. A
	/// file that cannot be read shows its error in the dialog and leaves no plan.
	/// </summary>
	private async Task ReadAsync(string? path)
	{
		// For example, a pasted "~/Downloads/u.zip" with quotes and spaces around it becomes the
		// full path under the user profile. The quote trim removes quotes that file managers add
		// when they copy paths.
		_path = ExpandHome((path ?? "").Trim().Trim('"'));
		// The old plan and error are cleared before any check, so an emptied field or a missing
		// project leaves no stale plan behind.
		_plan = null;
		_error = null;
		// Increasing the counter before the early return still causes an older read that is
		// running to discard its result.
		var read = ++_reads;
		if (_path.Length == 0 || Project.Current is not { } project)
		{
			return;
		}
		_reading = true;
		// Renders once before the await so the spinner and the disabled Review button show while
		// the read runs.
		StateHasChanged();
		try
		{
			var archive = _path;
			// The path is copied into a local and the project folder is captured before the read
			// starts. The read then works on the values of this call, even if _path changes before
			// it finishes.
			var plan = await Task.Run(() => ProjectUpdate.Read(archive, project.FullPath));
			// A read that a newer path replaced while it ran drops its plan, error and reading
			// flag alike, so neither its plan nor an enabled Review lands under the newer path.
			if (read == _reads)
			{
				_plan = plan;
			}
		}
		catch (ProjectUpdateException e)
		{
			if (read == _reads)
			{
				_error = e.Message;
			}
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			if (read == _reads)
			{
				_error = "The update could not be read: " + e.Message;
			}
		}
		finally
		{
			if (read == _reads)
			{
				_reading = false;
			}
		}
	}

	/// <summary>
	/// Terminals type <c>~/Downloads/x.zip</c>. .NET does not expand that, and an
	/// archive that cannot be found is easy to mistake for a damaged one.
	/// </summary>
	private static string ExpandHome(string path) =>
		path.StartsWith("~/", StringComparison.Ordinal)
			? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..])
			: path;

	/// <summary>
	/// Applies the changes the user reviewed, then reports the counts and closes.
	/// On failure the dialog stays on the review screen with the error.
	/// </summary>
	private async Task ApplyAsync()
	{
		// Apply is disabled without a plan, but the guard also keeps a stray call from reaching
		// ProjectUpdate.
		if (_plan is not { } plan)
		{
			return;
		}
		// Applying is set before the first await, so the footer disables its buttons and
		// CloseAsync refuses to close while files are being written.
		_step = UpdateStep.Applying;
		_error = null;
		try
		{
			// The apply runs off the render thread with no cancellation, so once started it runs
			// until it completes or throws.
			await Task.Run(() => ProjectUpdate.ApplyAsync(plan, CancellationToken.None));
			Toast.Success($"{plan.Count(UpdateChangeKind.Added)} added, {plan.Count(UpdateChangeKind.Changed)} changed, {plan.Count(UpdateChangeKind.Deleted)} deleted", "Update applied");
			// The step must leave Applying first, because CloseAsync returns without closing while
			// the step is Applying.
			_step = UpdateStep.Choose;
			await CloseAsync();
		}
		catch (ProjectUpdateException e)
		{
			_error = e.Message;
			_step = UpdateStep.Review;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			// An I/O or permission error can stop the apply after some files were written. The
			// message says so, and the dialog goes back to Review with the plan unchanged.
			_error = "The update stopped part-way: " + e.Message + " Files written before the error stay changed.";
			_step = UpdateStep.Review;
		}
	}

	/// <summary>
	/// Closing resets the path, plan, error and step so the next opening starts on an empty Choose
	/// screen. While the step is Applying, the call does nothing.
	/// </summary>
	private async Task CloseAsync()
	{
		if (_step == UpdateStep.Applying)
		{
			return;
		}
		_step = UpdateStep.Choose;
		_plan = null;
		_error = null;
		_path = string.Empty;
		// Setting Open locally hides the dialog at once. OpenChanged then tells a parent that
		// binds Open, so its value matches.
		Open = false;
		await OpenChanged.InvokeAsync(false);
	}
}
