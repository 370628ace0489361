using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Run.Headless;

/// <param name="Workspace">The entitlement this system runs on - by name, or id.</param>
/// <param name="UseDeviceCode">Sign in with a device code.</param>
internal sealed record LoginArgs(string Workspace, bool UseDeviceCode, GlobalArgs Global);

/// <summary>
/// Signs this system in and picks the entitlement it runs on.
/// </summary>
internal static class LoginCommand
{
    /// <summary>
    /// Interactive input is allowed only in Interactive mode; the console's standard input serves
    /// the prompts.
    /// </summary>
    public static Task<int> ExecuteAsync(LoginArgs args, CancellationToken cancellationToken) =>
        AccountHost.RunAsync(args.Global, account => account.LoginAsync(args.Workspace, args.UseDeviceCode, args.Global.Mode == CliMode.Interactive, System.Console.In, cancellationToken));
}
