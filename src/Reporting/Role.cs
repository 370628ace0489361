namespace BridaVan.Reporting;

/// <summary>The role names reporter entries are filed under.</summary>
public static class Role
{
    /// <summary>What the user asked the agent to do.</summary>
    public const string User = "User";
}
