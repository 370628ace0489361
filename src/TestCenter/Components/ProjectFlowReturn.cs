namespace BridaVan.TestCenter.Components;

public static class ProjectFlowReturn
{
    public const string Start = "/";

    public static string Target(string? returnUrl) =>
        IsAppPath(returnUrl) ? returnUrl! : Start;

    private static bool IsAppPath(string? path) =>
        path is { Length: > 1 } && path[0] == '/' && path[1] != '/' && path[1] != '\\' && !path.Contains("://");

    public static string Query(string currentPath) =>
        "?returnUrl=" + Uri.EscapeDataString(currentPath);
}
