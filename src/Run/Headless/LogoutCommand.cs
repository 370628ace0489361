using System.Threading;
using System.Threading.Tasks;

namespace BridaVan.Run.Headless;

/// <summary>
/// Logout takes no options beyond the shared ones.
/// </summary>
internal sealed record LogoutArgs(GlobalArgs Global);

/// <summary>
/// Signs this system out.
/// </summary>
internal static class LogoutCommand
{
    /// <summary>
    /// Goes through AccountHost, so a system without a credential store exits 3 before signing out.
    /// </summary>
    public static Task<int> ExecuteAsync(LogoutArgs args, CancellationToken cancellationToken) =>
        AccountHost.RunAsync(args.Global, account => account.LogoutAsync(cancellationToken));
}
