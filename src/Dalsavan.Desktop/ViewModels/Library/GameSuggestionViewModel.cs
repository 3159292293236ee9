/*
 * Holds one game suggestion slot, filled in two steps: SetPreview shows only a game's cover, and
 * Reveal then adds a heading, a title and an open command. Both calls mark the slot visible.
 */
using Dalsavan.Desktop.Presentation;
using Dalsavan.Domain.Catalog;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.Library;

public sealed partial class GameSuggestionViewModel : ObservableObject
{
    [ObservableProperty]
    private string _heading = string.Empty;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _coverUrl;

    [ObservableProperty]
    private IBrush _coverBrush = Brushes.Transparent;

    [ObservableProperty]
    private string _coverInitials = string.Empty;

    [ObservableProperty]
    private bool _isRevealed;

    [ObservableProperty]
    private bool _isSlotVisible = true;

    [ObservableProperty]
    private IRelayCommand _openCommand;

    public void SetPreview(Game game)
    {
        CoverUrl = game.Metadata.CoverUrl;
        CoverBrush = DisplayFormat.CoverGradient(game.AccentColor);
        CoverInitials = DisplayFormat.Initials(game.Title);
        // Heading, Title and OpenCommand are not cleared here, so they keep whatever an earlier
        // Reveal set.
        IsRevealed = false;
        IsSlotVisible = true;
    }

    public void Reveal(string heading, Game game, Action<Game> openGame)
    {
        Heading = heading;
        Title = game.Title;
        CoverUrl = game.Metadata.CoverUrl;
        CoverBrush = DisplayFormat.CoverGradient(game.AccentColor);
        CoverInitials = DisplayFormat.Initials(game.Title);
        // The lambda captures this game, so the command keeps opening it until the next Reveal
        // replaces the command.
        OpenCommand = new RelayCommand(() => openGame(game));
        IsRevealed = true;
        IsSlotVisible = true;
    }
}
