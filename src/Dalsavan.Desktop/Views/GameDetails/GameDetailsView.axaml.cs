/*
 * Handles clicks from trailer, screenshot and note buttons in a game details view, matching the
 * clicked button's DataContext and the view's own DataContext by type, and ignoring the click when
 * either doesn't match. Trailers go to the main window, screenshots open a separate gallery
 * window, and note actions go to the item or the page view model.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dalsavan.Desktop.ViewModels.GameDetails;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GameDetailsView : UserControl
{
    public GameDetailsView()
    {
        InitializeComponent();
        UseCodeTemplates();
    }

    private void TrailerItem_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GameVideoViewModel video })
        {
            // Trailer playback belongs to the host window, so the click does nothing unless this
            // view sits inside a MainWindow.
            if (TopLevel.GetTopLevel(this) is MainWindow main)
                main.ShowTrailer(video);
        }
    }

    private void GalleryItem_Click(object? sender, RoutedEventArgs e)
    {
        if (
            sender is not Button { DataContext: GameScreenshotViewModel screenshot }
            || DataContext is not GameDetailsViewModel viewModel
            || viewModel.Screenshots.Count == 0
        )
            return;

        // The gallery gets every screenshot URL and opens at the clicked screenshot's Index.
        var urls = viewModel
            .Screenshots.Select(item => item.Url)
            .ToArray();
        var gallery = new GalleryWindow(
            urls,
            screenshot.Index,
            viewModel.Title
        );

        // Passing the host window as owner ties the gallery to it. With no window found, the
        // gallery is shown unowned.
        if (TopLevel.GetTopLevel(this) is Window owner)
            gallery.Show(owner);
        else
            gallery.Show();

        gallery.Activate();
    }

    private async void OnNoteLinkClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GameNoteViewModel note }
            && DataContext is GameDetailsViewModel viewModel)
            await viewModel.OpenNoteLinkAsync(note);
    }

    private void OnToggleNoteTextClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: GameNoteViewModel note })
            note.IsExpanded = !note.IsExpanded;
    }

    private void OnDeleteNoteClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GameNoteViewModel note }
            || DataContext is not GameDetailsViewModel viewModel)
            return;

        // Marking the event handled stops the click from bubbling to enclosing elements before the
        // delete runs.
        e.Handled = true;
        viewModel.DeleteNoteCommand.Execute(note);
    }
}
