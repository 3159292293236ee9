/*
 * Shows the main window's single-folder picker, starting at an existing directory when one is
 * given, and returns the chosen folder's local path. It returns null when there is no desktop main
 * window, nothing is chosen, or cancellation was requested.
 */
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Dalsavan.Desktop.Services;

public sealed class FolderPickerService : IFolderPicker
{
    public async Task<string?> PickAsync(
        string title,
        string initialPath,
        CancellationToken cancellationToken = default)
    {
        // Only a classic desktop lifetime has a main window to own the dialog, so any other
        // lifetime returns null.
        var window = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (window is null)
        {
            return null;
        }

        var options = new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        };
        if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
        {
            try
            {
                options.SuggestedStartLocation =
                    await window.StorageProvider.TryGetFolderFromPathAsync(initialPath);
            }
            catch
            {
                // Picker start locations are hints; an OS failure must not
                // keep the folder from being chosen.
            }
        }

        var folders = await window.StorageProvider.OpenFolderPickerAsync(options);
        // The token is read only after the dialog closes, so cancelling discards the choice rather
        // than closing the dialog.
        if (cancellationToken.IsCancellationRequested || folders.Count == 0)
        {
            return null;
        }

        // TryGetLocalPath may yield null for a folder with no local file-system path.
        return folders[0].TryGetLocalPath();
    }
}
