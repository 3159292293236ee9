/*
 * Shows a window that pages through a game's images. The window builds a GalleryViewModel from the
 * constructor arguments and uses it as the data context, so that model holds the current position.
 * Key presses and button clicks both call its Previous or Next, or close the window.
 */
using System.Collections.Generic;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GalleryWindow : Window
{
    private readonly GalleryViewModel _viewModel;

    public GalleryWindow()
        : this([], 0, string.Empty)
    {
    }

    public GalleryWindow(IReadOnlyList<string> images, int index, string gameTitle)
    {
        InitializeComponent();
        _viewModel = new GalleryViewModel(images, index, gameTitle);
        DataContext = _viewModel;
        // Focusing on open lets OnKeyDown receive keys without a click first.
        Opened += (_, _) => Focus();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                // Handled keeps the key from routing further once acted on.
                e.Handled = true;
                break;
            case Key.Left:
            case Key.PageUp:
                _viewModel.Previous();
                e.Handled = true;
                break;
            case Key.Right:
            // Space advances like Right and PageDown.
            case Key.Space:
            case Key.PageDown:
                _viewModel.Next();
                e.Handled = true;
                break;
        }
    }

    private void PreviousClick(object? sender, RoutedEventArgs e) => _viewModel.Previous();
    private void NextClick(object? sender, RoutedEventArgs e) => _viewModel.Next();
    private void CloseClick(object? sender, RoutedEventArgs e) => Close();
}
