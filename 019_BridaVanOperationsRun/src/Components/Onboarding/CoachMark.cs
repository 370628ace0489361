using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BridaVan.Shared;
using Microsoft.JSInterop;

namespace BridaVan.Operations.Run.Components.Onboarding;

/// <summary>
/// The measured element for one step of an onboarding tour: its box in the document and the
/// window's size at measuring time.
/// </summary>
/// <param name="X">Document x of the element's left edge, scroll position included.</param>
/// <param name="Y">Document y of the element's top edge, scroll position included.</param>
/// <param name="Width">Element width.</param>
/// <param name="Height">Element height.</param>
/// <param name="ViewportWidth">Window width at measuring time.</param>
/// <param name="ViewportHeight">Window height at measuring time.</param>
public sealed record CoachMarkTarget(
    double X,
    double Y,
    double Width,
    double Height,
    double ViewportWidth,
    double ViewportHeight);

/// <summary>
/// Spotlight-and-callout geometry for the onboarding tour, exposed as plain functions that turn a
/// measured element into inline styles.
/// </summary>
public static class CoachMark
{
    /// <summary>
    /// The JavaScript function that measures the element wearing a given marker.
    /// </summary>
    public const string TargetFunction = "bridavanTourTarget";

    // Space between the element's edge and the spotlight's edge.
    private const double SpotlightPadding = 6;

    // Geometry for the placed bubble.
    private const double BubbleWidth = 288;
    /// <summary>
    /// The gap also offsets the arrow, which hangs 7 outside the bubble, so it sits between the
    /// element and the bubble.
    /// </summary>
    private const double Gap = 14;
    private const double Margin = 16;
    /// <summary>
    /// Beside placement puts the arrow's centre 22 below the bubble's top, in line with the
    /// element's middle unless the top was clamped.
    /// </summary>
    private const double ArrowInset = 22;
    private const double ArrowHalf = 6;

    // Halves a length to find a centre.
    private const double PerAxis = 2;

    // CSS property names, shared by every inline style this file renders.
    private const string Left = "left";
    private const string Top = "top";
    private const string Width = "width";
    private const string Height = "height";

    /// <summary>
    /// An element taller than this share of the window gets no callout beside it.
    /// </summary>
    private const double LargeShare = 0.5;

    /// <summary>
    /// The estimated height of a rendered callout, used to decide placement and keep it on screen.
    /// </summary>
    private const double BubbleHeightEstimate = 200;

    /// <summary>
    /// How far below the element's top edge an inside-placed callout starts.
    /// </summary>
    private const double InsideTopOffset = 56;

    /// <summary>
    /// Measures the element bearing <paramref name="name"/>'s marker — null when the
    /// browser cannot be asked or reports no such element.
    /// </summary>
    public static async Task<CoachMarkTarget?> FindAsync(IJSRuntime js, string name)
    {
        // A tolerated failure reads the same as a missing element, so callers handle a single null
        // outcome.
        try
        {
            return await js.InvokeAsync<CoachMarkTarget?>(TargetFunction, name);
        }
        catch (Exception e) when (Boundary.Tolerates(e))
        {
            return null;
        }
    }

    private static Placement PlaceOf(CoachMarkTarget t)
    {
        // Beside is tried first and only for elements no taller than half the window, for example
        // at most 400 of an 800 window, with room on the right for gap, bubble and margin: 14 +
        // 288 + 16 = 318 past the element's right edge.
        if (t.Height <= t.ViewportHeight * LargeShare && t.X + t.Width + Gap + BubbleWidth + Margin <= t.ViewportWidth)
        {
            return Placement.Right;
        }

        // Below needs the estimated bubble to fit under the element; otherwise the bubble is laid
        // over the element itself, which suits tall or bottom-edge targets.
        return t.Y + t.Height + Gap + BubbleHeightEstimate + Margin <= t.ViewportHeight
            ? Placement.Below
            : Placement.Inside;
    }

    private static double CenterY(CoachMarkTarget t) => t.Y + t.Height / PerAxis;

    /// <summary>The bubble's top edge beside an element: aligned to its middle, kept on screen.</summary>
    private static double BubbleTopBeside(CoachMarkTarget t) => Math.Max(Margin, CenterY(t) - ArrowInset);

    /// <summary>
    /// The bubble's left edge below an element: right-aligned to it, clamped into the window.
    /// </summary>
    private static double BubbleLeftBelow(CoachMarkTarget t) =>
        Math.Clamp(t.X + t.Width - BubbleWidth, Margin, Math.Max(Margin, t.ViewportWidth - BubbleWidth - Margin));

    /// <summary>
    /// The upper bound never drops below the margin, so a window shorter than the bubble estimate
    /// still yields a top of 16 instead of an inverted clamp range.
    /// </summary>
    private static double OnScreen(CoachMarkTarget t, double top) =>
        Math.Clamp(top, Margin, Math.Max(Margin, t.ViewportHeight - BubbleHeightEstimate - Margin));

    /// <summary>An inline style: each listed length as `name: value px; `, in order.</summary>
    private static string Css(params (string Name, double Value)[] values) =>
        string.Concat(values.Select(v => FormattableString.Invariant($"{v.Name}: {v.Value:0.#}px; ")));

    /// <summary>The spotlight around the element, darkening everything else.</summary>
    public static string SpotlightStyle(CoachMarkTarget t) =>
        Css((Left, t.X - SpotlightPadding), (Top, t.Y - SpotlightPadding),
            (Width, t.Width + 2 * SpotlightPadding), (Height, t.Height + 2 * SpotlightPadding)) +
        "box-shadow: 0 0 0 9999px rgba(0, 0, 0, 0.45);";

    /// <summary>Where the bubble lands: beside, below or inside the element.</summary>
    public static string BubbleStyle(CoachMarkTarget t) => PlaceOf(t) switch
    {
        Placement.Right => Css((Left, t.X + t.Width + Gap), (Top, OnScreen(t, BubbleTopBeside(t)))),
        Placement.Below => Css((Left, BubbleLeftBelow(t)), (Top, OnScreen(t, t.Y + t.Height + Gap))),
        _ => Css((Left, Math.Max(Margin, t.X + t.Width - BubbleWidth - Margin - Gap)),
                 (Top, OnScreen(t, t.Y + InsideTopOffset))),
    };

    /// <summary>Where the callout's arrow lands, or a style hiding it when the placement draws none.</summary>
    public static string? ArrowStyle(CoachMarkTarget t) => PlaceOf(t) switch
    {
        Placement.Right =>
            Css((Left, -7), (Top, CenterY(t) - OnScreen(t, BubbleTopBeside(t)) - ArrowHalf)) +
            $"border-right: 0; border-top: 0;",
        Placement.Below =>
            Css((Left,
                 Math.Clamp(t.X + t.Width / PerAxis - BubbleLeftBelow(t) - ArrowHalf,
                            2 * ArrowHalf, BubbleWidth - 2 * ArrowHalf)),
                (Top, -7)) +
            $"border-right: 0; border-bottom: 0;",
        _ => "display: none;",
    };

    /// <summary>The four bands that cover everything around the spotlight.</summary>
    public static IReadOnlyList<string> BlockerStyles(CoachMarkTarget t)
    {
        // These edges match the spotlight's padded box, so the four bands meet it exactly and
        // leave only the spotlight open to clicks.
        double left = t.X - SpotlightPadding;
        double top = t.Y - SpotlightPadding;
        double right = t.X + t.Width + SpotlightPadding;
        double bottom = t.Y + t.Height + SpotlightPadding;
        // Top and bottom bands span the full width; the side bands fill only the spotlight's
        // height, so no two bands overlap. Each length is floored at zero for elements near or
        // past the window edge.
        return
        [
            Css((Left, 0), (Top, 0), (Width, t.ViewportWidth), (Height, Math.Max(0, top))),
            Css((Left, 0), (Top, bottom), (Width, t.ViewportWidth), (Height, Math.Max(0, t.ViewportHeight - bottom))),
            Css((Left, 0), (Top, top), (Width, Math.Max(0, left)), (Height, bottom - top)),
            Css((Left, right), (Top, top), (Width, Math.Max(0, t.ViewportWidth - right)), (Height, bottom - top)),
        ];
    }

    /// <summary>Where the bubble lands.</summary>
    private enum Placement
    {
        /// <summary>
        /// Order matters only in reading: placement picks Right, then Below, then Inside.
        /// </summary>
        Right,
        Below,
        Inside,
    }
}
