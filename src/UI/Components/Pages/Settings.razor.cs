using BridaVan.DesignSystem;
using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Auth;
using BridaVan.TestCenter.Services.Forge;
using BridaVan.UI.Components.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;
using System.Diagnostics.CodeAnalysis;

namespace BridaVan.UI.Components.Pages;

/// <summary>
/// The settings page — every pane in one place. The nav down the side links to
/// <c>/settings/{slug}</c>, and the pane shown follows that address.
/// </summary>
[Route("/settings")]
[Route("/settings/{Section}")]
public partial class Settings : ComponentBase
{
    /// <summary>One pane of settings: where it lives, what it is called, and what it does.</summary>
    private sealed record SettingsSection(string Slug, string Title, string Icon, string Description);

    /// <summary>
    /// Every pane, in the order it appears.
    /// <para>
    /// The slugs are URLs (<c>/settings/{slug}</c>), so they're lowercase and
    /// hyphenated.
    /// </para>
    /// </summary>
    private static readonly SettingsSection[] AllSections =
    [
        new("general", "General",
            "settings", "This version of BridaVan Desktop and its updates, the run service, and the setup assistant."),
        new("account", "Account",
            "user", "Your BridaVan plan or licence key, whether this machine shares usage data, and logging out."),
        new("machine", "AgentOS",
            "monitor", "What each kind of device needs on this computer, and where its tools are installed. These settings stay on this machine — they aren't part of your project."),
        new("cli-mcp", "CLI & MCP",
            "terminal", "The bridavan command for terminals and CI, and BridaVan MCP, which lets AI agents work with your BridaVan projects."),
        new("network", "Network",
            "network", "The proxy this computer uses to reach the internet: for the app, its downloads and the test browser."),
        new("ai", "AI Settings",
            "sparkles", "Which AI model runs your tests, and which one generates tools and suggestions."),
        new("appearance", "Appearance",
            "panel-left", "How BridaVan Desktop is laid out on screen."),
        new("version-control", "Version control",
            "git-branch", "Whether the open project is under version control, and the format AI follows when it suggests a commit message."),
        new("about", "About",
            "info", "Where to read more about BridaVan, and the privacy policy and terms."),
        // Hidden from everyone but BridaVan employees. A URL typed by hand by anyone
        // else falls back to the General pane.
        new("internal", "Internal",
            "server", "Remote VM provisioning (IDP). Visible to BridaVan accounts only."),
    ];

    /// <summary>The About pane's links to read more.</summary>
    private static readonly IReadOnlyList<SectionGroup> ReadMoreLinks =
    [
        new SectionGroup(null,
        [
            new SectionLink("BridaVan Documentation", "https://docs.vendor.example", "book-open",
                "Guides for writing tests, devices and AgentOS", true),
            new SectionLink("BridaVan Hub", "https://hub.vendor.example", "globe",
                "Your workspace, usage and billing on the web", true),
        ]),
    ];

    /// <summary>The About pane's legal links.</summary>
    private static readonly IReadOnlyList<SectionGroup> LegalLinks =
    [
        new SectionGroup(null,
        [
            new SectionLink("Privacy policy", "https://www.vendor.example/privacy-policy", "shield-check",
                "How BridaVan handles your data", true),
            new SectionLink("Terms of service", "https://www.vendor.example/terms-of-service/general", "file-text",
                "BridaVan's general terms", true),
            new SectionLink("AgentOS terms of service", "https://www.vendor.example/terms-of-service/agent-os", "file-text",
                "The terms for AgentOS", true),
        ]),
    ];

    [Inject]
    private AuthenticationStateProvider AuthState { get; set; } = null!;

    /// <summary>Whether this account is an BridaVan employee — the "internal" nav row and its pane.</summary>
    private bool _idpAllowed;

    /// <summary>The sidebar fragment, built once.</summary>
    private RenderFragment? _sidebarPane;

    /// <summary>The pane asked for in the address.</summary>
    [Parameter]
    public string? Section { get; set; }

    /// <summary>
    /// Which platform the Machine pane's tabs are showing. Starts on Computer.
    /// </summary>
    private string _machineTab = "computer";

    /// <summary>The guide panel beside the pane — what this section is for and what is on it.</summary>
    private RenderFragment Guide => guide =>
    {
        guide.OpenComponent<SettingsGuide>(0);
        // Passed ActiveSlug, not Section, so the guide explains the pane on screen even after a
        // fallback.
        guide.AddComponentParameter(1, "Section", ActiveSlug);
        guide.AddComponentParameter(2, "MachineTab", _machineTab);
        guide.CloseComponent();
    };

    /// <summary>
    /// The shell's sidebar for this page — a header row and settings' own nav.
    /// </summary>
    private RenderFragment SidebarPane => _sidebarPane ??= pane =>
    {
        pane.OpenElement(0, "aside");
        pane.AddAttribute(1, "class", "flex flex-col min-h-0 h-full min-w-0");
        pane.AddMarkupContent(2, "<div class=\"bridavan-chrome-row\"><span class=\"text-xs font-medium\">Settings</span></div>");
        pane.OpenElement(3, "div");
        pane.AddAttribute(4, "class", "flex-1 overflow-y-auto");
        pane.OpenComponent<SectionNav>(5);
        pane.AddComponentParameter(6, "Groups", NavGroups);
        pane.AddComponentParameter(7, "AriaLabel", "Settings");
        // The fragment is cached, but ActiveUrl is read each time it renders. So the highlighted
        // link still follows the address.
        pane.AddComponentParameter(8, "CurrentUrl", ActiveUrl);
        pane.CloseComponent();
        pane.CloseElement();
        pane.CloseElement();
    };

    /// <summary>
    /// Settings' own panes as a nav group, one link per visible pane.
    /// </summary>
    private IReadOnlyList<SectionGroup> NavGroups => [new SectionGroup(null,
        VisibleSections.Select(s => new SectionLink(s.Title, $"/settings/{s.Slug}", s.Icon))
            .ToList())];

    /// <summary>The address of the pane you're looking at — the nav group's own <see cref="SectionLink.Href"/>, so it highlights it.</summary>
    private string ActiveUrl => $"/settings/{ActiveSlug}";

    /// <summary>The panes this page shows — everything but <c>internal</c> unless <see cref="_idpAllowed"/>.</summary>
    private IEnumerable<SettingsSection> VisibleSections =>
        AllSections.Where(s => s.Slug != "internal" || _idpAllowed);

    /// <summary>The slug actually rendered — the requested one, or <c>general</c> when it's unknown or a hidden pane the viewer isn't allowed to see.</summary>
    private string ActiveSlug => VisibleSections.Any(s => s.Slug == RequestedSlug)
        ? RequestedSlug!
        : AllSections[0].Slug;

    /// <summary>
    /// The requested pane's address, with one old address still answered
    /// for: <c>/settings/bridavan-mcp</c> is now the CLI &amp; MCP pane.
    /// </summary>
    private string? RequestedSlug => Section is "bridavan-mcp" ? "cli-mcp" : Section;

    /// <summary>The pane's own details — or <c>general</c>'s, if this account doesn't get to see the one asked for.</summary>
    private SettingsSection Active => VisibleSections.First(s => s.Slug == ActiveSlug);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Settings")));
        builder.CloseComponent();

        builder.OpenComponent<SectionContent>(3);
        // The fragment is pushed into the shell's sidebar outlet by name. That name has to match
        // the SectionOutlet the shell declares.
        builder.AddComponentParameter(4, "SectionName", "shell-sidebar-pane");
        builder.AddComponentParameter(5, "ChildContent", SidebarPane);
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "h-full overflow-auto");
        builder.OpenComponent<PageColumn>(8);
        builder.AddComponentParameter(9, "Aside", Guide);
        // Active falls back to General's details, so this title always matches the pane that is
        // actually shown.
        builder.AddComponentParameter(10, "AsideTitle", "About " + Active.Title);
        builder.AddComponentParameter(11, "AsideKey", "settings");
        builder.AddAttribute(12, "ChildContent", (RenderFragment)BuildPane);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>The pane's own nav, header and cards.</summary>
    private void BuildPane(RenderTreeBuilder builder)
    {
        // This is the inline variant of the nav. It renders inside the pane alongside the shell
        // sidebar's nav, and both are fed the same groups and current URL.
        builder.OpenComponent<SectionNav>(0);
        builder.AddComponentParameter(1, "Groups", NavGroups);
        builder.AddComponentParameter(2, "Variant", SectionNavVariant.Inline);
        builder.AddComponentParameter(3, "AriaLabel", "Settings");
        builder.AddComponentParameter(4, "CurrentUrl", ActiveUrl);
        builder.CloseComponent();

        builder.OpenComponent<PageHeader>(5);
        builder.AddComponentParameter(6, "Title", Active.Title);
        builder.AddComponentParameter(7, "Description", Active.Description);
        builder.CloseComponent();

        // The switch goes by ActiveSlug rather than Section. An unknown, renamed or forbidden
        // address still lands on a case, and General is the fallback.
        switch (ActiveSlug)
        {
            case "account":
                AddCard<PricingCard>(builder, 10);
                AddCard<LicenseCard>(builder, 11);
                AddCard<AnalyticsConsentCard>(builder, 12);
                AddCard<SignedInCard>(builder, 13);
                break;
            case "ai":
                AddModelCard(builder, 20, "Global Model", "globe", ModelSlot.Global, true,
                    "The model every feature uses unless it picks its own.");
                AddModelCard(builder, 30, "Testing Model", "sparkles", ModelSlot.Runs, true,
                    "The model your test runs use.");
                AddModelCard(builder, 40, "Forge Model", "hammer", ForgeConfig.Slot, false,
                    "The model PromptForge and ToolForge use. Forge runs only now and then, so a stronger model is often worth it: try Best.");
                break;
            case "appearance":
                AddCard<AppearanceCard>(builder, 50);
                break;
            case "version-control":
                builder.OpenComponent<RepositoryCard>(51);
                // The commit-message card is placed inside the repository card's content. It gets
                // its own fragment, and its sequence restarts at 0 there.
                builder.AddAttribute(52, "ChildContent", (RenderFragment)(repository => AddCard<CommitMessageCard>(repository, 0)));
                builder.CloseComponent();
                break;
            case "cli-mcp":
                AddCard<CliCard>(builder, 53);
                AddCard<BridaVanMcpCard>(builder, 54);
                break;
            case "machine":
                AddCard<CarryOverNoticeCard>(builder, 55);
                builder.OpenComponent<PageTabs>(56);
                builder.AddComponentParameter(57, "Value", _machineTab);
                builder.AddComponentParameter(58, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, tab => _machineTab = tab));
                builder.AddAttribute(59, "ChildContent", (RenderFragment)(tabs =>
                {
                    AddMachineTab<ComputerCard>(tabs, 0, "computer", "Computer");
                    AddMachineTab<AndroidCard>(tabs, 10, "android", "Android");
                    AddMachineTab<IosCard>(tabs, 20, "ios", "iOS");
                    AddMachineTab<WebCard>(tabs, 30, "web", "Web");
                }));
                builder.CloseComponent();
                break;
            case "network":
                AddCard<ProxyCard>(builder, 60);
                break;
            case "general":
                AddCard<UpdateCard>(builder, 61);
                AddCard<RunServiceCard>(builder, 62);
                AddCard<SetupAssistantCard>(builder, 63);
                break;
            case "about":
                AddLinkSection(builder, 70, "Links", ReadMoreLinks);
                AddLinkSection(builder, 80, "Legal", LegalLinks);
                break;
            // This case is reached only when _idpAllowed is true. Otherwise ActiveSlug never
            // resolves to internal.
            case "internal":
                AddCard<IdpSettingsCard>(builder, 90);
                break;
        }
    }

    private static void AddCard<TCard>(RenderTreeBuilder builder, int sequence) where TCard : IComponent
    {
        // Opens and closes the card with no parameters. Each card is on its own, and the sequence
        // only has to stay unique among its siblings.
        builder.OpenComponent<TCard>(sequence);
        builder.CloseComponent();
    }

    private static void AddModelCard(RenderTreeBuilder builder, int sequence, string title, string icon,
        ModelSlot slot, bool showTruncation, string description)
    {
        builder.OpenComponent<ModelSettingCard>(sequence);
        // Each model card uses sequence through sequence + 5. The callers step by 10 (20, 30, 40),
        // so these ranges never overlap.
        builder.AddComponentParameter(sequence + 1, "Title", title);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddComponentParameter(sequence + 3, "Slot", slot);
        if (showTruncation)
        {
            // ShowTruncation is left out entirely rather than passed as false. That keeps the
            // card's own default whenever it's off, and sequence + 4 is simply unused then.
            builder.AddComponentParameter(sequence + 4, "ShowTruncation", true);
        }
        builder.AddComponentParameter(sequence + 5, "Description", description);
        builder.CloseComponent();
    }

    private static void AddMachineTab<TCard>(RenderTreeBuilder builder, int sequence, string id, string title)
        where TCard : IComponent
    {
        builder.OpenComponent<PageTab>(sequence);
        builder.AddComponentParameter(sequence + 1, "Id", id);
        builder.AddComponentParameter(sequence + 2, "Title", title);
        // The card sits inside its own fragment, so its sequence starts again at 0. Sequence
        // numbers only need to be unique within one builder frame.
        builder.AddAttribute(sequence + 3, "ChildContent", (RenderFragment)(tab => AddCard<TCard>(tab, 0)));
        builder.CloseComponent();
    }

    private static void AddLinkSection(RenderTreeBuilder builder, int sequence, string title,
        IReadOnlyList<SectionGroup> links)
    {
        builder.OpenComponent<Section>(sequence);
        builder.AddComponentParameter(sequence + 1, "Title", title);
        // The nav's aria-label repeats the section title. That gives Links and Legal distinct
        // landmark names on the same page.
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SectionNav>(0);
            content.AddComponentParameter(1, "Groups", links);
            content.AddComponentParameter(2, "AriaLabel", title);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Reads the viewer once on first load. Until this await completes, _idpAllowed is false,
        // so a first render of /settings/internal shows General and the internal nav row stays
        // hidden.
        var authState = await AuthState.GetAuthenticationStateAsync();
        // Only this flag decides whether the internal pane and its nav row exist. Every
        // visible-pane lookup reads it, so it must be set before the pane is chosen.
        _idpAllowed = BridaVanEmployee.Is(authState.User);
    }
}
