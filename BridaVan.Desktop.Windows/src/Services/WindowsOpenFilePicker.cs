using System.IO;
using BridaVan.TestCenter.Services;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Windows file picker implementation backed by WinForms <c>OpenFileDialog</c>.
/// Runs on the WinForms thread via <c>form.BeginInvoke</c> to avoid cross-thread
/// exceptions (InvokeRequired style).
/// </summary>
public sealed class WindowsOpenFilePicker : IOpenFilePicker
{
    public bool SupportsDialog => true;

    public Task<string?> PickFileAsync(FileTypeFilter filter, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        return ShowAsync(filter, initialDirectory, fileName: null, cancellationToken);
    }

    public Task<string?> ChangeFileAsync(string current, FileTypeFilter filter, CancellationToken cancellationToken = default)
    {
        // For "C:\data\run.json" the dialog opens in "C:\data" with "run.json" filled in.
        return ShowAsync(filter, Path.GetDirectoryName(current), Path.GetFileName(current), cancellationToken);
    }

    private static Task<string?> ShowAsync(FileTypeFilter filter, string? initialDirectory, string? fileName, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<string?>();
        cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault();
        if (form is null)
        {
            tcs.TrySetResult(null);
            return tcs.Task;
        }

        form.BeginInvoke(new Action(() =>
        {
            try
            {
                using var dlg = new System.Windows.Forms.OpenFileDialog
                {
                    Title = $"Choose a {filter.Label}",
                    Filter = $"{filter.Label} (*{filter.Extension})|*{filter.Extension}",
                    CheckFileExists = true,
                    Multiselect = false,
                    InitialDirectory = initialDirectory is { } dir && Directory.Exists(dir)
                        ? dir
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };
                if (fileName is not null)
                    dlg.FileName = fileName;

                var result = dlg.ShowDialog(form);
                tcs.TrySetResult(result == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // InvalidOperationException is also caught here, unlike the folder picker, so it
                // faults the task instead of reaching the UI thread.
                tcs.TrySetException(ex);
            }
        }));

        return tcs.Task;
    }
}
