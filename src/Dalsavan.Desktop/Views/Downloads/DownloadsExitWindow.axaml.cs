/*
 * Dialog whose buttons each close it with a DownloadsExitAction, which the awaiting ShowDialog
 * call receives as its result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.Views.Downloads;

public partial class DownloadsExitWindow : Window
{
    public DownloadsExitWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// These handlers have no references in this code, so the loaded markup must attach them.
    /// </summary>
    private void StayClick(object? sender, RoutedEventArgs e) => Close(DownloadsExitAction.Stay);

    private void PauseClick(object? sender, RoutedEventArgs e) => Close(DownloadsExitAction.Pause);

    private void CancelClick(object? sender, RoutedEventArgs e) => Close(DownloadsExitAction.Cancel);
}
