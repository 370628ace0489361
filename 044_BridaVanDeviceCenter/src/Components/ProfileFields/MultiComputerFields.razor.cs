using System.Globalization;
using BridaVan.DeviceManagement;
using BridaVan.Drivers.AgentOS.Profiles;
using BlazorBlueprint.Icons.Lucide.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BridaVan.DeviceCenter.Components.ProfileFields;

/// <summary>
/// The "Computers" form for a multi_computer profile: an ordered list
/// of named computers, the first being the coordinator (where the
/// agent itself runs). Each row is a computer's Name, agent-host, port,
/// and display; rows can be added blank or seeded from an existing
/// compatible standalone-agentos profile. Every row is
/// <c>agentos</c>-driven — multi_computer's one supported transport.
/// </summary>
public class MultiComputerFields : ComponentBase
{
    /// <summary>One row in the form's list — mirrors the
    /// <c>computers[]</c> entry it turns into on save.</summary>
    public sealed class ComputerRow
    {
        /// <summary>
        /// Left empty by a blank row. Nothing here requires a name, though the hint below asks for
        /// names that tests use to address a computer.
        /// </summary>
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";

        /// <summary>Defaults to the agent's TCP port 26000.</summary>
        public int Port { get; set; } = 26_000;

        /// <summary>
        /// This is the same default that AddFromProfile falls back to when the source profile has
        /// no display id.
        /// </summary>
        public int Display { get; set; } = 1;
    }

    /// <summary>The list being edited. The form mutates it in place;
    /// the caller builds the profile from it on save.</summary>
    [Parameter]
    public List<ComputerRow> Rows { get; set; } = [];

    /// <summary>
    /// Raised only when a row is added or removed. Edits to a row's fields change that row in place
    /// and do not raise this.
    /// </summary>
    [Parameter]
    public EventCallback RowsChanged { get; set; }

    [Inject]
    private DeviceProfileService DeviceProfiles { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Re-read on every render, so the copy-from picker lists whatever standalone profiles
        // exist at that moment.
        var standalone = DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>().ToList();
        const string inputBase = "border border-input rounded-md bg-background outline-none focus:border-ring";

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-span-2 flex flex-col gap-2");

        // Sequence numbers repeat for each row and no key is set, so the diff matches rows by
        // position. Removing a row re-renders the later rows into the earlier slots.
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Per-iteration copy. A for-loop variable is shared across iterations, so lambdas
            // capturing i would all see Rows.Count once the loop ends.
            var index = i;

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "rounded-md border border-border p-2 flex flex-col gap-2");

            // Header line: number badge, name, coordinator hint, remove button.
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "flex items-center gap-2");

            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "inline-flex h-5 w-5 shrink-0 items-center justify-center rounded-full bg-muted text-[10px] font-medium text-muted-foreground");
            builder.AddContent(8, index + 1);
            builder.CloseElement();

            builder.OpenElement(10, "input");
            // Row 0 is the coordinator and the others suggest worker-N. For example, the third row
            // (index 2) shows worker-2.
            builder.AddAttribute(11, "placeholder", index == 0 ? "coordinator" : $"worker-{index}");
            builder.AddAttribute(12, "aria-label", "Computer name");
            builder.AddAttribute(13, "class", "flex-1 min-w-0 h-8 px-2 text-sm font-medium " + inputBase);
            builder.AddAttribute(14, "value", BindConverter.FormatValue(row.Name));
            // Writes straight into the row object the caller holds. RowsChanged is not raised for
            // field edits.
            builder.AddAttribute(15, "onchange", EventCallback.Factory.CreateBinder(this, value => row.Name = value, row.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            if (index == 0)
            {
                builder.AddMarkupContent(16, "<span class=\"text-[10px] text-muted-foreground shrink-0\" title=\"The agent starts on this machine\">starts active</span>");
            }

            builder.OpenElement(17, "button");
            builder.AddAttribute(18, "type", "button");
            builder.AddAttribute(19, "title", "Remove computer");
            builder.AddAttribute(20, "class", "h-8 w-7 shrink-0 inline-flex items-center justify-center rounded-md text-muted-foreground hover:text-rose-600 disabled:opacity-30");
            // Mirrors the guard in Remove: with two rows or fewer, every remove button is
            // disabled.
            builder.AddAttribute(21, "disabled", Rows.Count <= 2);
            // Uses the position captured when this row was rendered.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(index)));
            builder.OpenComponent<LucideIcon>(23);
            builder.AddComponentParameter(24, "Name", "x");
            builder.AddComponentParameter(25, "Size", 13);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // Connection line: host, port, display.
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "flex items-center gap-1.5 pl-7");

            builder.OpenElement(29, "input");
            builder.AddAttribute(30, "placeholder", HostPlaceholder(index));
            builder.AddAttribute(31, "aria-label", "Host");
            builder.AddAttribute(32, "class", "flex-1 min-w-0 h-8 px-2 text-xs font-mono " + inputBase);
            builder.AddAttribute(33, "value", BindConverter.FormatValue(row.Host));
            builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, value => row.Host = value, row.Host));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.AddMarkupContent(36, "<span class=\"text-xs text-muted-foreground\">:</span>");

            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "type", "number");
            // min and max only steer the browser's number input. The binder below stores any int
            // that parses.
            builder.AddAttribute(39, "min", "1");
            builder.AddAttribute(40, "max", "65535");
            builder.AddAttribute(41, "aria-label", "Port");
            builder.AddAttribute(42, "class", "w-16 shrink-0 h-8 px-2 text-xs font-mono " + inputBase);
            builder.AddAttribute(43, "value", BindConverter.FormatValue(row.Port, CultureInfo.InvariantCulture));
            // Invariant culture formats and parses the port independently of the current UI
            // culture.
            builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => row.Port = value, row.Port, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.AddMarkupContent(46, "<span class=\"text-[10px] text-muted-foreground shrink-0 ml-1\">display</span>");

            builder.OpenElement(47, "input");
            builder.AddAttribute(48, "type", "number");
            builder.AddAttribute(49, "min", "1");
            builder.AddAttribute(50, "aria-label", "Display");
            builder.AddAttribute(51, "class", "w-14 shrink-0 h-8 px-2 text-xs font-mono " + inputBase);
            builder.AddAttribute(52, "value", BindConverter.FormatValue(row.Display, CultureInfo.InvariantCulture));
            builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => row.Display = value, row.Display, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "flex items-center gap-3");

        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "inline-flex items-center gap-1.5 text-xs font-medium text-primary hover:text-primary/80");
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddBlank));
        builder.OpenComponent<LucideIcon>(60);
        builder.AddComponentParameter(61, "Name", "plus");
        builder.AddComponentParameter(62, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(63, "Add computer");
        builder.CloseElement();

        // With no standalone profiles the copy-from picker is omitted, and only blank rows can be
        // added.
        if (standalone.Count > 0)
        {
            builder.OpenElement(64, "select");
            // The empty value matches the disabled placeholder option, so the picker shows its
            // prompt rather than a profile.
            builder.AddAttribute(65, "value", "");
            // Option values are profile ids. AddFromProfile looks the id up again in the current
            // profile list.
            builder.AddAttribute(66, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AddFromProfile((string)e.Value!)));
            builder.AddAttribute(67, "class", "h-7 px-2 text-xs border border-input rounded-md bg-background outline-none text-muted-foreground");

            builder.OpenElement(68, "option");
            builder.AddAttribute(69, "value");
            builder.AddAttribute(70, "disabled");
            builder.AddAttribute(71, "selected");
            builder.AddMarkupContent(72, "Add from an existing device…");
            builder.CloseElement();

            foreach (var profile in standalone)
            {
                builder.OpenElement(73, "option");
                builder.AddAttribute(74, "value", profile.Id);
                builder.AddContent(75, profile.Name);
                builder.AddContent(76, " (");
                builder.AddContent(77, profile.Host);
                builder.AddContent(78, ":");
                builder.AddContent(79, profile.Port);
                builder.AddContent(80, ")");
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();

        // Sits outside the outer div, and col-span-2 places it in the parent's grid.
        builder.AddMarkupContent(82, "<p class=\"col-span-2 text-xs text-muted-foreground\">\n    One agent drives all of these and switches by name — so write names you'd\n    use in a test: “on <span class=\"font-mono\">coordinator</span>, do X”.\n</p>");
    }

    private async Task AddBlank()
    {
        // A blank row starts with an empty name and host, port 26000 and display 1.
        Rows.Add(new ComputerRow());
        await RowsChanged.InvokeAsync();
    }

    /// <summary>Appends a row seeded from an existing standalone
    /// agentos profile.</summary>
    private async Task AddFromProfile(string profileId)
    {
        var source = DeviceProfiles.Profiles.OfType<AgentOSStandaloneProfile>()
            .FirstOrDefault(p => p.Id == profileId);
        // An id that is no longer in the list, such as a profile deleted after rendering, adds
        // nothing and raises no change.
        if (source is null)
        {
            return;
        }

        // Picking the same profile twice adds two identical rows. Nothing here checks for
        // duplicate names or hosts.
        Rows.Add(new ComputerRow
        {
            Name = source.Name,
            Host = source.Host,
            Port = source.Port,
            Display = source.Display.Id ?? 1,
        });
        await RowsChanged.InvokeAsync();
    }

    /// <summary>
    /// multi_computer requires at least two computers; a row can't be
    /// removed while only two remain.
    /// </summary>
    private async Task Remove(int index)
    {
        // Checked again here so the list never drops below two rows, whatever state the button was
        // rendered in.
        if (Rows.Count <= 2)
        {
            return;
        }

        Rows.RemoveAt(index);
        await RowsChanged.InvokeAsync();
    }

    /// <summary>
    /// Only a placeholder hint. Index 0 suggests localhost and index n suggests 192.168.1.(10+n),
    /// so index 1 gives 192.168.1.11.
    /// </summary>
    private static string HostPlaceholder(int index) =>
        index == 0 ? "e.g. localhost" : $"e.g. 192.168.1.{10 + index}";
}
