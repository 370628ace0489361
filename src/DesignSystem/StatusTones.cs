namespace BridaVan.DesignSystem;

/// <summary>The CSS class, icon and CSS color variable for each status tone.</summary>
/// <remarks>
/// Keep the colors here, not in the components, so every page that shows a status uses
/// the same shade. The classes live in <c>nova.css</c> and read the
/// <c>--status-*</c> variables, so a token change reaches all of them.
/// </remarks>
public static class StatusTones
{
    /// <summary>
    /// Every tone needs an entry here and in Icons. A missing tone makes the lookups throw
    /// KeyNotFoundException.
    /// </summary>
    private static readonly IReadOnlyDictionary<StatusTone, string> Classes = new Dictionary<StatusTone, string>
    {
        [StatusTone.Pass] = "bridavan-tone--pass",
        [StatusTone.Warning] = "bridavan-tone--warning",
        [StatusTone.Fail] = "bridavan-tone--fail",
        [StatusTone.Unclear] = "bridavan-tone--unclear",
        [StatusTone.Broken] = "bridavan-tone--broken",
        [StatusTone.Blocked] = "bridavan-tone--blocked",
        [StatusTone.Neutral] = "bridavan-tone--neutral",
        [StatusTone.Running] = "bridavan-tone--running",
        [StatusTone.Pending] = "bridavan-tone--pending",
        [StatusTone.Info] = "bridavan-tone--info",
    };

    /// <summary>
    /// Names are Lucide icon identifiers. Renaming one must match a real icon name or the icon will
    /// not render.
    /// </summary>
    private static readonly IReadOnlyDictionary<StatusTone, string> Icons = new Dictionary<StatusTone, string>
    {
        [StatusTone.Pass] = "circle-check",
        [StatusTone.Warning] = "triangle-alert",
        [StatusTone.Fail] = "circle-x",
        [StatusTone.Unclear] = "circle-question-mark",
        [StatusTone.Broken] = "circle-slash",
        [StatusTone.Blocked] = "ban",
        [StatusTone.Neutral] = "circle-minus",
        [StatusTone.Running] = "loader-circle",
        [StatusTone.Pending] = "circle-dashed",
        [StatusTone.Info] = "info",
    };

    /// <summary>
    /// Returns the bare tone class. The other helpers prefix a shape class, e.g. TextClass(Fail)
    /// gives "bridavan-tone-text bridavan-tone--fail".
    /// </summary>
    public static string CssClass(StatusTone tone) => Classes[tone];

    /// <summary>Class for text that should carry the tone's color.</summary>
    public static string TextClass(StatusTone tone) => "bridavan-tone-text " + Classes[tone];

    public static string Icon(StatusTone tone) => Icons[tone];

    /// <summary>Class for a small solid dot in the tone's color.</summary>
    public static string DotClass(StatusTone tone) => "bridavan-tone-dot " + Classes[tone];

    /// <summary>Class for a chip: the tone's color washed over a neutral surface.</summary>
    public static string BadgeClass(StatusTone tone) => "bridavan-tone-badge " + Classes[tone];
}
