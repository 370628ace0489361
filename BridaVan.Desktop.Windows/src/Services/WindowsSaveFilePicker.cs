using System.IO;
using BridaVan.TestCenter.Services;

namespace BridaVan.Desktop.Windows.Services;

/// <summary>
/// Windows save-file picker backed by WinForms <c>SaveFileDialog</c>; sibling of
/// <see cref="WindowsOpenFilePicker"/>. The suggested name's extension is appended when the user
/// omits it.
/// </summary>
public sealed class WindowsSaveFilePicker : ISaveFilePicker
{
    public bool SupportsDialog => true;

    public Task<string?> PickSaveFileAsync(string suggestedName, string filterLabel, string? initialDirectory = null, CancellationToken cancellationToken = default)
    {
        var tcs = new TaskCompletionSource<string?>();
        cancellationToken.Register(() => tcs.TrySetCanceled(cancellationToken));

        var form = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().FirstOrDefault();
        if (form is null)
        {
            tcs.TrySetResult(null);
            return tcs.Task;
        }

        // "report.csv" offers "*.csv"; a name without an extension offers every file.
        var extension = Path.GetExtension(suggestedName);
        form.BeginInvoke(new Action(() =>
        {
            try
            {
                using var dlg = new System.Windows.Forms.SaveFileDialog
                {
                    Title = $"Save {filterLabel}",
                    FileName = suggestedName,
                    Filter = extension.Length > 0 ? $"{filterLabel} (*{extension})|*{extension}" : $"{filterLabel}|*.*",
                    DefaultExt = extension.TrimStart('.'),
                    AddExtension = extension.Length > 0,
                    // The dialog asks about overwriting an existing file itself.
                    OverwritePrompt = true,
                    InitialDirectory = initialDirectory is { } dir && Directory.Exists(dir)
                        ? dir
                        : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                };

                var result = dlg.ShowDialog(form);
                tcs.TrySetResult(result == System.Windows.Forms.DialogResult.OK ? dlg.FileName : null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                tcs.TrySetException(ex);
            }
        }));

        return tcs.Task;
    }
}
