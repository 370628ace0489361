using LibGit2Sharp;

namespace BridaVan.UI.Components.Pages;

/// <summary>The start screen's words for a recent project: its git branch and how long ago it was opened.</summary>
public static class StartScreenText
{
    /// <summary>The branch HEAD points at in the repository holding <paramref name="folder"/>; null outside git or on a detached HEAD.</summary>
    public static string? GitBranch(string folder)
    {
        try
        {
            var gitDir = Repository.Discover(folder);
            if (gitDir is null) return null;
            using var repo = new Repository(gitDir);
            return repo.Info.IsHeadDetached ? null : repo.Head.FriendlyName;
        }
        catch (Exception ex) when (ex is LibGit2SharpException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>"just now", "5m ago", "3h ago", "2d ago", then the date.</summary>
    public static string Ago(DateTimeOffset then, DateTimeOffset now)
    {
        var age = now - then;
        if (age.TotalSeconds < 60) return "just now";
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
        if (age.TotalHours < 24) return $"{(int)age.TotalHours}h ago";
        return age.TotalDays < 7 ? $"{(int)age.TotalDays}d ago" : then.ToLocalTime().ToString("yyyy-MM-dd");
    }
}
