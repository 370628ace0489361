using BridaVan.Operations.Run.Engine.Runs;
using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.Operations.Run.Components.Runs;

/// <summary>
/// The file a test ran from, in the side panel, with a button that opens it in the Tests editor.
/// </summary>
public class TestSourceAside : ComponentBase
{
	/// <summary>
	/// Every test the panel lists, which is where the sources come from.
	/// </summary>
	[Parameter, EditorRequired]
	public IReadOnlyList<TestSummary> Tests { get; set; } = Array.Empty<TestSummary>();

	/// <summary>
	/// The selected test; its file is shown when the selection changes.
	/// </summary>
	[Parameter]
	public TestSummary? Selected { get; set; }

	/// <summary>
	/// The folder display paths are relative to.
	/// </summary>
	[Parameter, EditorRequired]
	public string ProjectRoot { get; set; } = "";

	/// <summary>
	/// Opens the file in the Tests editor.
	/// </summary>
	[Inject]
	private NavigationManager Nav { get; set; } = null!;

	/// <summary>
	/// Distinct source paths of the tests listed.
	/// </summary>
	private List<string> sources = new();

	/// <summary>
	/// Choices mirror sources one to one, keyed by full path and labelled by file name alone.
	/// </summary>
	private IReadOnlyList<Choice<string>> choices = Array.Empty<Choice<string>>();
	private string? chosen;
	private string? text;
	private string? error;
	/// <summary>
	/// The last Selected seen, compared by reference, so a re-render with the same selection keeps
	/// a file the user picked from the list.
	/// </summary>
	private TestSummary? lastSelected;
	/// <summary>
	/// The path whose text or error is shown, so the file is read again only when the chosen path
	/// changes.
	/// </summary>
	private string? readPath;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		// No known source means no file to show, whether the test had no path or the list is
		// empty.
		if (sources.Count == 0)
		{
			__builder.AddMarkupContent(0, "<p class=\"text-xs text-muted-foreground\">No test file is known for this run. A test that was renamed or removed since the run has none.</p>");
			return;
		}

		// The picker appears only when there is something to choose between.
		if (sources.Count > 1)
		{
			__builder.OpenComponent<OptionSelect<string>>(1);
			__builder.AddComponentParameter(2, "Value", chosen);
			__builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, ChooseAsync));
			__builder.AddComponentParameter(4, "Options", choices);
			__builder.AddComponentParameter(5, "AriaLabel", "Test file");
			__builder.AddComponentParameter(6, "TriggerClass", "w-full");
			__builder.CloseComponent();
		}

		__builder.OpenElement(7, "div");
		__builder.AddAttribute(8, "class", "flex items-center gap-2 min-w-0");
		__builder.OpenElement(9, "span");
		__builder.AddAttribute(10, "class", "mono text-xs text-muted-foreground truncate flex-1");
		__builder.AddAttribute(11, "title", chosen);
		__builder.AddContent(12, chosen);
		__builder.CloseElement();
		__builder.AddMarkupContent(13, "\n        ");
		__builder.OpenComponent<BbButton>(14);
		__builder.AddComponentParameter(15, "Variant", ButtonVariant.Outline);
		__builder.AddComponentParameter(16, "Size", ButtonSize.Small);
		__builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenInEditor));
		__builder.AddAttribute(18, "ChildContent", (RenderFragment)(__builder2 => __builder2.AddContent(19, "Open in editor")));
		__builder.CloseComponent();
		__builder.CloseElement();

		// A read failure replaces the text, so stale text from an earlier file is never shown
		// under a new path.
		if (error is { } message)
		{
			__builder.OpenComponent<BbAlert>(20);
			__builder.AddComponentParameter(21, "Variant", AlertVariant.Warning);
			__builder.AddAttribute(22, "ChildContent", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenComponent<BbAlertDescription>(23);
				__builder2.AddAttribute(24, "ChildContent", (RenderFragment)(__builder3 => __builder3.AddContent(25, message)));
				__builder2.CloseComponent();
			}));
			__builder.CloseComponent();
			return;
		}

		__builder.OpenElement(26, "pre");
		__builder.AddAttribute(27, "class", "bridavan-aside-source");
		__builder.AddAttribute(28, "aria-label", "Test file text");
		__builder.AddContent(29, text);
		__builder.CloseElement();
	}

	protected override void OnParametersSet()
	{
		// Tests without a source path are dropped, and tests sharing one file show it once; paths
		// compare by exact case.
		sources = Tests.Select(t => t.SourcePath).OfType<string>().Distinct(StringComparer.Ordinal).ToList();
		choices = sources.Select(p => new Choice<string>(p, Path.GetFileName(p))).ToList();

		// Only a new selection moves the choice, so parameter updates from the parent do not undo
		// the user's pick.
		if (!ReferenceEquals(lastSelected, Selected))
		{
			lastSelected = Selected;

			// A selected test with no path leaves the current choice as it is.
			if (Selected?.SourcePath is { } selected)
			{
				chosen = selected;
			}
		}

		// A choice no longer among the sources falls back to the first one, or to null when there
		// are none.
		if (chosen is null || !sources.Contains(chosen, StringComparer.Ordinal))
		{
			chosen = sources.FirstOrDefault();
		}

		if (!string.Equals(readPath, chosen, StringComparison.Ordinal))
		{
			Read();
		}
	}

	private Task ChooseAsync(string path)
	{
		chosen = path;
		Read();
		return Task.CompletedTask;
	}

	private void Read()
	{
		// readPath is set before reading, so a failed read is not retried on every parameter
		// update.
		readPath = chosen;
		text = null;
		error = null;

		if (chosen is not null)
		{
			try
			{
				// Paths are kept relative to ProjectRoot and made absolute only for reading.
				text = File.ReadAllText(ProjectPaths.Absolute(ProjectRoot, chosen));
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				error = "Could not read " + chosen + ": " + ex.Message;
			}
		}
	}

	private void OpenInEditor()
	{
		if (chosen is { } path)
		{
			// The path is escaped because it can hold slashes, spaces or ampersands that would
			// otherwise break the query.
			Nav.NavigateTo("/tests?open=" + Uri.EscapeDataString(path));
		}
	}
}
