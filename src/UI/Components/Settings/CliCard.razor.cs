using BridaVan.DesignSystem.Components;
using BridaVan.Shared;
using BridaVan.Shared.Cli;
using BlazorBlueprint.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BridaVan.UI.Components.Settings;

/// <summary>
/// The Settings page's CLI card: whether the <c>bridavan</c> command comes to
/// any terminal, and the buttons to put it there or take it away.
///
/// <para>
/// The probe behind it is a service, so registering one is what makes the
/// card appear; the card finds its service itself.
/// </para>
/// </summary>
public class CliCard : ComponentBase
{
    [Inject] private IServiceProvider Sp { get; set; } = default!;

    /// <summary>Null on a host that registers no probe — the card then draws nothing.</summary>
    private ICliInstallation? Cli => Sp.GetService<ICliInstallation>();

    private string? _message;
    private string? _error;

    /// <summary>
    /// Called only after BuildRenderTree has confirmed that Cli is non-null. The default arm covers
    /// any state not listed above. Backticks in these texts become code elements through Inline.
    /// </summary>
    private string StatusText => Cli!.State switch
    {
        CliPathState.NotBundled => NotBundledText,
        CliPathState.Absent =>
            "Run tests from a terminal with `bridavan`. Add the command to your PATH to use it.",
        CliPathState.Installed => "The `bridavan` command is on your PATH and runs this version of BridaVan Desktop.",
        CliPathState.RunsFromDmg =>
            "BridaVan Desktop runs from the disk image or a temporary copy. Move it to Applications, open it from "
            + "there, and add `bridavan` to your PATH.",
        CliPathState.Stale =>
            "The `bridavan` command points at a copy of BridaVan Desktop that moved or is gone.",
        CliPathState.Shadowed =>
            "The installer put `bridavan` on your PATH. Open a new terminal and run `bridavan --version`.",
        CliPathState.NotOnPath =>
            "The `bridavan` command is installed, but its folder is not on your PATH. "
            + "Reinstall BridaVan Desktop, or add the folder of the file below to your user PATH.",
        _ => "Another `bridavan` command is already in place. BridaVan Desktop leaves it alone.",
    };

    private static string NotBundledText => OperatingSystem.IsWindows()
        ? "This build carries no `bridavan` command. Installed versions of BridaVan Desktop do. For a development build, "
          + "publish it into this app's `bin` folder with "
          + "`src/BridaVan.Cli/Packaging/publish-cli.ps1 win-x64 <version> <app folder>\\bin`."
        : "This build carries no `bridavan` command. Installed versions of BridaVan Desktop do, and so does "
          + "`run-mac.sh --with-cli`.";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Captured once so the whole render works with a single probe instance.
        var cli = Cli;
        if (cli is null)
            return;

        builder.OpenComponent<Section>(0);
        builder.AddComponentParameter(1, "Title", "BridaVan CLI");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenElement(3, "div");
            body.AddAttribute(4, "class", "flex items-center justify-between gap-4");

            body.OpenElement(5, "div");
            body.AddAttribute(6, "class", "min-w-0");
            body.AddMarkupContent(7, "<div class=\"text-sm font-medium\"><code class=\"font-mono\">bridavan</code> command</div>");
            body.OpenElement(8, "div");
            body.AddAttribute(9, "class", "text-xs text-muted-foreground mt-0.5");
            body.AddContent(10, Inline(StatusText));
            body.CloseElement();
            // The path line appears only when the probe reports one.
            if (cli.CommandPath is { } path)
            {
                body.OpenElement(11, "div");
                body.AddAttribute(12, "class", "text-xs text-muted-foreground mt-0.5 font-mono break-all");
                body.AddContent(13, path);
                body.CloseElement();
            }
            body.CloseElement();

            body.OpenElement(15, "div");
            body.AddAttribute(16, "class", "flex shrink-0 gap-2");
            // Stale shows both buttons: Add reads as Repair, and Remove clears the broken entry.
            if (cli.State is CliPathState.Absent or CliPathState.Stale)
            {
                body.OpenComponent<BbButton>(17);
                body.AddComponentParameter(18, "Size", ButtonSize.Small);
                body.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
                body.AddAttribute(20, "ChildContent", (RenderFragment)(label =>
                    label.AddContent(21, cli.State == CliPathState.Stale ? "Repair" : "Add to PATH")));
                body.CloseComponent();
            }
            if (cli.State is CliPathState.Installed or CliPathState.Stale)
            {
                body.OpenComponent<BbButton>(22);
                body.AddComponentParameter(23, "Variant", ButtonVariant.Outline);
                body.AddComponentParameter(24, "Size", ButtonSize.Small);
                body.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Remove));
                body.AddAttribute(26, "ChildContent", (RenderFragment)(label => label.AddContent(27, "Remove")));
                body.CloseComponent();
            }
            body.CloseElement();

            body.CloseElement();

            if (_message is not null)
            {
                body.OpenElement(28, "p");
                body.AddAttribute(29, "class", "text-xs text-muted-foreground");
                body.AddContent(30, Inline(_message));
                body.CloseElement();
            }
            if (_error is not null)
            {
                body.OpenElement(31, "p");
                body.AddAttribute(32, "class", "text-xs text-destructive");
                body.AddContent(33, Inline(_error));
                body.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only Add reports a message; Remove leaves _message cleared by Change.
    /// </summary>
    private void Add() => Change(() => _message = Cli!.AddToPath());

    private void Remove() => Change(() => Cli!.RemoveFromPath());

    /// <summary>Runs a button's change — a write to PATH can fail outright, and the card then says so.</summary>
    private void Change(Action change)
    {
        // Both messages are cleared first, so only the outcome of the latest click remains
        // visible.
        _message = null;
        _error = null;
        try
        {
            change();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _error = "Could not change the `bridavan` command: " + ex.Message;
        }
    }

    /// <summary>
    /// Splits backtick spans into <c>code</c> elements — the only inline markup this card renders.
    /// </summary>
    private static RenderFragment Inline(string text) => builder =>
    {
        // After splitting on backticks, odd indexes lie between a pair of backticks. For example,
        // "a `b` c" splits into ["a ", "b", " c"], and only "b" becomes code. An unmatched
        // trailing backtick turns the rest of the text into code.
        var spans = text.Split('`');
        for (var i = 0; i < spans.Length; i++)
        {
            if (i % 2 == 0)
            {
                // The loop index is the sequence number. It stays stable because a given text
                // always splits the same way.
                builder.AddContent(i, spans[i]);
                continue;
            }
            builder.OpenElement(i, "code");
            builder.AddAttribute(i, "class", "font-mono text-foreground");
            builder.AddContent(i, spans[i]);
            builder.CloseElement();
        }
    };
}
