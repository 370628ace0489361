using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BridaVan.Tools.Computer;

namespace BridaVan.Tools.Web;

/// <summary>
/// A backend must implement only the download and location members. Every other member has a
/// default: DownloadDirectory and OpenDialog return null, GetOpenFileChooserAsync completes with
/// null, and ReadPageAsync, AnswerDialogAsync and SetFileChooserFilesAsync throw
/// NotSupportedException naming the concrete type. Callers must therefore handle both null and
/// NotSupportedException, not assume every backend reads pages, dialogs or choosers. Default
/// interface members are reachable only through an IWebAgentOs reference, not through the
/// implementing class, unless that class declares its own. Because the interface extends
/// IAsyncDisposable, whoever holds the backend must dispose it asynchronously.
/// </summary>
public interface IWebAgentOs : IAgentOs, IAsyncDisposable
{
    /// <summary>
    /// The size of a <i>full</i> snapshot read from the tree.
    /// </summary>
    public const int MaxReadElements = 100;

    /// <summary>
    /// The directory the downloads are landing in, or <see langword="null"/> when the backend has none.
    /// </summary>
    string DownloadDirectory => null;

    /// <summary>
    /// The files downloaded so far.
    /// </summary>
    IReadOnlyList<string> DownloadedFiles { get; }

    /// <summary>
    /// Waits until the downloads still in flight have landed, then returns what arrived.
    /// </summary>
    /// <exception cref="DownloadException">
    /// A download failed or was canceled.
    /// </exception>
    Task<IReadOnlyList<string>> WaitUntilDownloadsCompleteAsync(CancellationToken cancellationToken = default);

    #region Getting things from the page

    /// <summary>
    /// Reads the page's content.
    /// </summary>
    /// <remarks>
    /// Throws <see cref="NotSupportedException"/> by default, for backends that do not read the page.
    /// </remarks>
    public Task<IReadOnlyList<string>> ReadPageAsync(
        WebPageContent content,
        WebElementScope scope = null,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(this.GetType().Name + " does not read the page.");

    /// <summary>
    /// Returns the <b>single dialog the page has open</b>, or
    /// <see langword="null"/> when it has none.
    /// </summary>
    WebDialog OpenDialog { get => null; }

    /// <summary>
    /// Answers the page's open dialog — <paramref name="accept"/>
    /// choosing the confirm button, optionally typing
    /// <paramref name="promptText"/> into a prompt's field.
    /// </summary>
    Task AnswerDialogAsync(
        bool accept,
        string promptText = null,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(this.GetType().Name + " does not hold dialogs open.");

    #endregion

    #region File chooser

    /// <summary>
    /// Returns the file chooser the page has open, or null
    /// for backends whose surface doesn't present one.
    /// </summary>
    Task<WebFileChooser> GetOpenFileChooserAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult((WebFileChooser)null);

    /// <summary>
    /// Sets the files an open chooser will hand its input element, or an error for
    /// backends that don't support it.
    /// </summary>
    Task SetFileChooserFilesAsync(
        IReadOnlyList<string> paths,
        CancellationToken cancellationToken = default) =>
        throw new NotSupportedException(this.GetType().Name + " does not intercept file choosers.");

    #endregion

    #region Location

    /// <summary>
    /// Navigates to the given address.
    /// </summary>
    Task GotoAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// Goes back one page in the history.
    /// </summary>
    Task BackAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Goes forward one page in the history.
    /// </summary>
    Task ForwardAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current page's title.
    /// </summary>
    Task<string> GetPageTitleAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current page's address.
    /// </summary>
    Task<string> GetPageUrlAsync(CancellationToken cancellationToken = default);

    #endregion
}
