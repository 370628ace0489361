namespace BridaVan.Devices.Setup.Android;

/// <summary>
/// How the SDK is spoken to in avdmanager's words.
/// </summary>
public sealed class AvdmanagerTool
{
    public const string ToolName = "avdmanager";
    /// <summary>
    /// Environment variable that points avdmanager at another AVD home.
    /// </summary>
    public const string AndroidAvdHomeEnvironmentVariable = "ANDROID_AVD_HOME";

    private readonly AndroidSdk _sdk;

    /// <summary>
    /// Tool path resolution and process running go through the owning SDK.
    /// </summary>
    internal AvdmanagerTool(AndroidSdk sdk)
    {
        _sdk = sdk;
    }

    /// <summary>
    /// Where avdmanager is made to keep the AVD records; null where the SDK keeps them
    /// where it always does.
    /// </summary>
    public string? HomeOverride { get; set; }

    /// <summary>True where the SDK can resolve avdmanager.</summary>
    public bool IsAvailable => _sdk.ResolveToolPath(ToolName) is not null;

    /// <summary>Runs avdmanager with the given arguments.</summary>
    public Task<ProcessResult> RunAsync(
        IReadOnlyList<string> args,
        string? stdin = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default) =>
        _sdk.RunToolAsync(
            tool: ToolName, args: args, stdin: stdin, timeout: timeout,
            cancellationToken: cancellationToken);
}
