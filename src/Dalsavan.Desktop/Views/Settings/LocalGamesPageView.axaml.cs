/*
 * Lets the user pick one .exe file through the platform file picker on the local games settings
 * page and passes its local path to the page's view model.
 */
using System.Linq;
using Dalsavan.Desktop.ViewModels.Settings;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;

namespace Dalsavan.Desktop.Views.Settings;

public partial class LocalGamesPageView : UserControl
{
    public LocalGamesPageView()
    {
        InitializeComponent();
    }

    private async void OnBrowseExecutableClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not LocalGamesPageViewModel viewModel)
        {
            return;
        }

        var topLevel = TopLevel.GetTopLevel(this);
        // Without a top level or storage provider the picker cannot open, so the click does
        // nothing.
        if (topLevel?.StorageProvider is not { } storageProvider)
        {
            return;
        }

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Selecionar executável",
            AllowMultiple = false,
            FileTypeFilter = new FilePickerFileType[]
            {
                new("Executáveis") { Patterns = new[] { "*.exe" } }
            }
        });

        var file = files.FirstOrDefault();
        // A cancelled picker or a file with no local file-system path yields a null or empty path,
        // leaving the view model unchanged.
        var path = file?.TryGetLocalPath();
        if (!string.IsNullOrWhiteSpace(path))
        {
            viewModel.SetExecutablePath(path);
        }
    }
}
