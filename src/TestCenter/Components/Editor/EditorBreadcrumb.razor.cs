using BridaVan.TestCenter.Domain;
using File = BridaVan.TestCenter.Domain.File;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BridaVan.TestCenter.Components.Editor;

/// <summary>
/// The editor's context line, drawn as a chrome row. An optional muted file icon comes first,
/// then the directories in <c>text-muted-foreground</c> separated by <c>text-border</c> slashes,
/// then the file name in <c>text-foreground</c>. The full path is the row's title tooltip.
///
/// <see cref="ShowLeaf"/> turns the icon and the file name off, for callers whose
/// <see cref="Trailing"/> already names the file.
///
/// <see cref="FileMeta"/> holds the node's own metadata and renders after the path and before
/// <see cref="Trailing"/>, which holds the right-edge actions.
/// </summary>
public class EditorBreadcrumb : ComponentBase
{
	[Parameter, EditorRequired] public File File { get; set; } = null!;

	[Parameter] public RenderFragment? FileMeta { get; set; }

	[Parameter] public RenderFragment? Trailing { get; set; }

	/// <summary>
	/// Whether the file's own icon and name are shown. Default true. False for callers whose
	/// <see cref="Trailing"/> already names the file.
	/// </summary>
	[Parameter] public bool ShowLeaf { get; set; } = true;

	protected override void BuildRenderTree(RenderTreeBuilder __builder)
	{
		/* bridavan-chrome-row--edge: the path's clusters sit flush to the panel's edges. */
		__builder.OpenElement(0, "div");
		__builder.AddAttribute(1, "class", "bridavan-chrome-row bridavan-chrome-row--edge gap-2.5 bg-background");
		// Splitting on '/' assumes forward-slash separators; a path with no slash yields one
		// segment, so directories is empty and only the file name shows.
		string[] segments = File.RelativePath.Split('/');
		// Everything but the last segment; for "specs/login/happy.md" that is "specs" and "login",
		// with "happy.md" left as the file name.
		string[] directories = segments.Take(segments.Length - 1).ToArray();
		string filename = segments[^1];

		if (ShowLeaf)
		{
			/* The file's own glyph, prefixing the whole path, in the same muted weight as the directories. */
			__builder.OpenComponent<LucideIcon>(2);
			__builder.AddComponentParameter(3, "Name", NodeIcons.For(File));
			__builder.AddComponentParameter(4, "Size", 14);
			__builder.AddComponentParameter(5, "Class", "shrink-0 text-muted-foreground");
			__builder.CloseComponent();
		}

		__builder.OpenElement(6, "nav");
		__builder.AddAttribute(7, "aria-label", "breadcrumb");
		__builder.AddAttribute(8, "title", File.RelativePath);
		/* Truncated on purpose; the full path lives in the title tooltip (set above). */
		__builder.AddAttribute(9, "class", "bridavan-breadcrumb font-mono min-w-0 block text-muted-foreground truncate");

		/* Directory segments, separated by slashes in the border token. */
		for (int i = 0; i < directories.Length; i++)
		{
			// Slashes go between directories, never before the first, so the path reads "specs /
			// login".
			if (i > 0)
				__builder.AddMarkupContent(10, "<span class=\"text-border\"> / </span>");
			__builder.OpenElement(11, "span");
			__builder.AddContent(12, directories[i]);
			__builder.CloseElement();
		}

		if (ShowLeaf)
		{
			// The separator before the file name is added only when a directory precedes it, so a
			// root-level file shows no leading slash.
			if (directories.Length > 0)
				__builder.AddMarkupContent(13, "<span class=\"text-border\"> / </span>");

			/* Filename as a span */
			__builder.OpenElement(14, "span");
			__builder.AddAttribute(15, "class", "text-foreground");
			// The file name is the current location in the breadcrumb trail, which assistive tech
			// announces as the current page.
			__builder.AddAttribute(16, "aria-current", "page");
			__builder.AddContent(17, filename);
			__builder.CloseElement();
		}

		// Closes the nav, so the metadata and actions below sit beside the path rather than inside
		// its truncated text.
		__builder.CloseElement();

		/* Metadata and actions on the right edge. */
		if (FileMeta != null)
		{
			/* shrink-0 keeps the row's clusters reading as a unit under a squeeze */
			__builder.OpenElement(18, "div");
			__builder.AddAttribute(19, "class", "shrink-0 flex items-center gap-1.5");
			__builder.AddContent(20, FileMeta);
			__builder.CloseElement();
		}

		if (Trailing != null)
		{
			__builder.OpenElement(21, "div");
			__builder.AddAttribute(22, "class", "bridavan-chrome-row__actions");
			__builder.AddContent(23, Trailing);
			__builder.CloseElement();
		}

		__builder.CloseElement();
	}
}
