using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Shared;
using Microsoft.JSInterop;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>Where a tour step's target sits. Measured in CSS pixels, viewport-relative.</summary>
/// <param name="X">Left edge of the element.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Its width.</param>
/// <param name="Height">Its height.</param>
/// <param name="ViewportWidth">The page's width at measuring time.</param>
/// <param name="ViewportHeight">The page's height at measuring time.</param>
public sealed record CoachMarkTarget(
    double X,
    double Y,
    double Width,
    double Height,
    double ViewportWidth,
    double ViewportHeight);

/// <summary>
/// Pure geometry for the coach mark - the card beside a tour step's target - kept free of
/// Blazor so the placement rules are unit-testable.
/// </summary>
/// <remarks>
/// The card sits to the right of the target when there is room, its arrow at the target's
/// vertical middle: a tour talks about things it shows, so the text goes beside what it explains
/// rather than over it. When that does not fit - a tall target, or one near the right edge - it
/// goes under, lined up with the target's right end, still with the arrow on the target; as a
/// last resort it floats inside the target's top edge.
/// 
/// Inline `style` attributes, not classes, because the coordinates are runtime data.
/// </remarks>
public static class CoachMark
{
    /// <summary>Where a card sits relative to its target.</summary>
    private enum Placement { Right, Below, Inside }

    /// <summary>The function the page exports for finding a tour target.</summary>
    public const string TargetFunction = "bridavanTourTarget";

    private const double SpotlightPadding = 6;
    private const double BubbleWidth = 288; // the .tour-bubble max-width
    private const double Gap = 14;
    private const double Margin = 16;
    private const double ArrowInset = 22; // the arrow's offset from the card's top
    private const double ArrowHalf = 6;   // half the arrow's side, so its tip lands on the edge
    private const double PerAxis = 2;
    private const string Left = "left";
    private const string Top = "top";
    private const string Width = "width";
    private const string Height = "height";

    /// <summary>The share of the viewport's height a target must exceed for the card to go under
    /// it rather than beside it - a tall target has nothing to point from at the side.</summary>
    private const double LargeShare = 0.5;

    /// <summary>What the card is assumed to be, for the below-fit calculation; the text wraps over
    /// more lines in a narrower card, so the real height can run past this and is then clamped on
    /// screen rather than guessed at.</summary>
    private const double BubbleHeightEstimate = 200;

    /// <summary>How far the inside fallback starts under the target's top edge.</summary>
    private const double InsideTopOffset = 56;

    /// <summary>Measures the named element in the browser.</summary>
    /// <param name="js">The runtime, the component's injected one.</param>
    /// <param name="name">The element's tour name.</param>
    /// <remarks>
    /// Null when the element is not on the page or the browser refuses the call - a gone element is
    /// what a missing target is, and the tour's guard reads that as "nothing to anchor to", not as
    /// a failure. The catch is a boundary one: a measurement must never strand the tour it serves.
    /// </remarks>
    public static async Task<CoachMarkTarget?> FindAsync(IJSRuntime js, string name)
    {
        try
        {
            return await js.InvokeAsync<CoachMarkTarget?>(TargetFunction, name);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return null;
        }
    }

    /// <summary>
    /// Right needs both a target no taller than half the viewport and room for gap, card and margin
    /// on its right; Below only checks the estimated card height under the target. Example:
    /// viewport 1200x800, target at x 800 width 100 gives 800+100+14+288+16 = 1218 &gt; 1200, so
    /// Right fails.
    /// </summary>
    private static Placement PlaceOf(CoachMarkTarget t)
    {
        // Uses the estimated height, not the measured one, so a card that wraps taller than 200
        // can still be chosen for Below and is then clamped by OnScreen.
        if (t.Height <= t.ViewportHeight * LargeShare
            && t.X + t.Width + Gap + BubbleWidth + Margin <= t.ViewportWidth)
        {
            return Placement.Right;
        }
        // Inside is the fallback when neither side fits, so every target gets a placement.
        return t.Y + t.Height + Gap + BubbleHeightEstimate + Margin <= t.ViewportHeight
            ? Placement.Below
            : Placement.Inside;
    }

    /// <summary>The vertical middle the arrow points from.</summary>
    private static double CenterY(CoachMarkTarget t) => t.Y + t.Height / 2;

    /// <summary>Where a card beside its target starts: with its arrow at the target's middle,
    /// pushed down only so the card does not run off the screen's top.</summary>
    private static double BubbleTopBeside(CoachMarkTarget t) =>
        Math.Max(Margin, CenterY(t) - ArrowInset);

    /// <summary>Where a card under its target starts: lined up with the target's right end,
    /// clamped on screen.</summary>
    private static double BubbleLeftBelow(CoachMarkTarget t) =>
        Math.Clamp(t.X + t.Width - BubbleWidth, Margin, Math.Max(Margin, t.ViewportWidth - BubbleWidth - Margin));

    /// <summary>Clamps where a card's top would go.</summary>
    /// <remarks>The arrow does not follow - it visibly roots in its target.</remarks>
    private static double OnScreen(CoachMarkTarget t, double top) =>
        Math.Clamp(top, Margin, Math.Max(Margin, t.ViewportHeight - BubbleHeightEstimate - Margin));

    /// <summary>
    /// CSS for the spotlight: a huge shadow the target is the only hole in.
    /// </summary>
    public static string SpotlightStyle(CoachMarkTarget t) =>
        Css((Left, t.X - SpotlightPadding), (Top, t.Y - SpotlightPadding),
            (Width, t.Width + SpotlightPadding * PerAxis), (Height, t.Height + SpotlightPadding * PerAxis))
        + "box-shadow: 0 0 0 9999px rgba(0, 0, 0, 0.45);";

    /// <summary>CSS placing the bubble beside the target, under it, or floating inside it.</summary>
    public static string BubbleStyle(CoachMarkTarget t) =>
        (PlaceOf(t) switch
        {
            Placement.Right => Css(
                (Left, t.X + t.Width + Gap),
                (Top, OnScreen(t, BubbleTopBeside(t)))),
            Placement.Below => Css(
                (Left, BubbleLeftBelow(t)),
                (Top, OnScreen(t, t.Y + t.Height + Gap))),
            _ => Css(
                (Left, Math.Max(Margin, t.X + t.Width - BubbleWidth - Margin - Gap)),
                (Top, OnScreen(t, t.Y + InsideTopOffset)))
        });

    /// <summary>CSS for the bubble's arrow; inline-hidden for the floating placement, which has
    /// nothing to point at.</summary>
    /// <remarks>Beside the target the arrow roots on the target's side - it must point from the
    /// card at what it explains; under it, it turns up at the target's horizontal middle.</remarks>
    public static string ArrowStyle(CoachMarkTarget t)
    {
        // ArrowStyle must call the same PlaceOf as BubbleStyle, or the arrow would be styled for a
        // placement the card is not in.
        switch (PlaceOf(t))
        {
            case Placement.Right:
            {
                // Pointing left: rooted on the card's left edge, level with the target's middle.
                var top = CenterY(t) - OnScreen(t, BubbleTopBeside(t)) - ArrowHalf;
                // The arrow is positioned relative to the card, so its top is the target's middle
                // minus the card's top. Example: target y 100 height 40 gives middle 120 and card
                // top 98, so the arrow top is 120-98-6 = 16. When OnScreen clamps the card's top,
                // the arrow does not follow it.
                return Css((Left, -ArrowHalf - 1), (Top, top))
                       + "border-right: 0; border-top: 0;"; // the arrow points left
            }
            case Placement.Below:
            {
                // Pointing up: rooted on the card's top edge, at the target's horizontal middle,
                // clamped onto the card as a cornered card trims the arrow's foot.
                var left = Math.Clamp(
                    t.X + t.Width / 2 - BubbleLeftBelow(t) - ArrowHalf, 12, BubbleWidth - 12 - ArrowHalf * PerAxis);
                // The clamp keeps 12px clear of each card corner. Example: a card left of 400 and
                // a target middle at 700 would give 294, which is clamped to 288-12-12 = 264.
                return Css((Left, left), (Top, -ArrowHalf - 1))
                       + "border-right: 0; border-bottom: 0;"; // the arrow points up
            }
            default:
                return "display: none;";
        }
    }

    /// <summary>
    /// CSS for the four pieces of backdrop around the spotlight's hole - top, bottom, left,
    /// right. The hole is the padded target, the same rectangle the spotlight draws.
    /// </summary>
    public static IReadOnlyList<string> BlockerStyles(CoachMarkTarget t)
    {
        // These edges repeat SpotlightStyle's padded rectangle, so the blockers tile exactly
        // around the visible hole and clicks outside it are caught.
        var left = t.X - SpotlightPadding;
        var top = t.Y - SpotlightPadding;
        var right = t.X + t.Width + SpotlightPadding;
        var bottom = t.Y + t.Height + SpotlightPadding;
        // Heights and widths are floored at 0 because a target near or past an edge makes the
        // padded hole reach beyond the viewport, which would otherwise give negative sizes.
        return
        [
            Css((Left, 0), (Top, 0), (Width, t.ViewportWidth), (Height, Math.Max(0, top))),
            Css((Left, 0), (Top, bottom), (Width, t.ViewportWidth), (Height, Math.Max(0, t.ViewportHeight - bottom))),
            Css((Left, 0), (Top, top), (Width, Math.Max(0, left)), (Height, bottom - top)),
            Css((Left, right), (Top, top), (Width, Math.Max(0, t.ViewportWidth - right)), (Height, bottom - top))
        ];
    }

    /// <summary>
    /// Formats with the invariant culture so decimal commas from other locales never reach the CSS,
    /// and uses "0.#" so values are rounded to one decimal, e.g. 12.345 becomes "12.3px".
    /// </summary>
    private static string Css(params (string Property, double Value)[] values)
        => string.Concat(values.Select(v =>
            FormattableString.Invariant($"{v.Property}: {v.Value:0.#}px; ")));
}

/// <summary>Picks the test the first-run tour points at and its Run button targets.</summary>
public static class FirstTest
{
    /// <summary>
    /// The template's example test file, picked first when it is there.
    /// </summary>
    public const string TemplateExample = "example_web_test.md";

    /// <summary>The project-relative path Run targets, or null when there is nothing to run.</summary>
    /// <param name="projectRoot">The project both paths are kept relative to.</param>
    /// <param name="testFiles">The project's test files, in no particular order.</param>
    public static string? Pick(string projectRoot, IReadOnlyList<string> testFiles)
    {
        if (testFiles.Count == 0)
        {
            return null; // nothing to suggest
        }

        // The template example is matched by exact, case-sensitive file name in any folder, and
        // the first such match wins. Otherwise the pick is the case-insensitive alphabetical
        // first, so the result does not depend on the order files were listed in.
        var pick = testFiles.FirstOrDefault(f => Path.GetFileName(f) == TemplateExample)
                   ?? testFiles.OrderBy(f => f, StringComparer.OrdinalIgnoreCase).First();
        // Project-relative with forward slashes.
        return Path.GetRelativePath(projectRoot, pick).Replace('\\', '/');
    }
}
