using System;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Shared;

namespace BridaVan.TestCenter.Components.Git;

/// <summary>
/// The pane's AI commit-message trigger as pure logic: a cancelled token - the flyout closed under it -
/// surfaces nothing at all, a timeout surfaces the prompt's own wording over the error shape, and any
/// other tolerated failure voices its message through that same shape.
/// </summary>
internal static class CommitSuggestionCall
{
    internal const string ErrorTitle = "Commit message";

    internal const string TimeoutMessage = "The model did not answer in time. Try again, or write the message yourself.";

    public static async Task<string?> RunAsync(
        Func<CancellationToken, Task<string?>> suggest,
        CancellationToken flyoutToken,
        Action<string, string> showError)
    {
        // A flyout cancellation returns null silently; any other cancellation is taken as a
        // timeout.
        try
        {
            return await suggest(flyoutToken);
        }
        // A cancellation the flyout did not ask for is a timeout and is shown.
        catch (OperationCanceledException) when (flyoutToken.IsCancellationRequested) { return null; }
        catch (OperationCanceledException) { showError(TimeoutMessage, ErrorTitle); return null; }
        catch (Exception e) when (Boundary.Tolerates(e)) { showError(e.Message, ErrorTitle); return null; }
    }
}
