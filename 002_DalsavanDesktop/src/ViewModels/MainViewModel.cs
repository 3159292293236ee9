using Dalsavan.Application.Library;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Domain.Catalog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels;

/// <summary>The main window: navigation, sidebar, search, library sync and the current page.</summary>
public sealed partial class MainViewModel : ViewModelBase
{
    private readonly IServiceProvider _services;

    public MainViewModel(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>The current merged library.</summary>
    public LibrarySnapshot? Snapshot { get; private set; }

    [ObservableProperty]
    public partial object? CurrentPage { get; set; }

    public Task InitializeAsync() => RefreshAsync();

    /// <summary>Opens the game page; its back returns to the page that opened it.</summary>
    public void OpenGame(Game game)
    {
    }

    /// <summary>Switches page (also when the selected item is pressed again).</summary>
    public void ActivateNavigation(NavigationKey key)
    {
    }

    /// <summary>Shows a sub page (e.g. local games from Settings) as the current page.</summary>
    public void ShowPage(object pageViewModel)
    {
        CurrentPage = pageViewModel;
    }

    /// <summary>Re-syncs the library.</summary>
    public Task RefreshAsync() => Task.CompletedTask;

    /// <summary>Shows the short toast.</summary>
    public void ShowNotification(string text)
    {
    }

    /// <summary>Tells the wishlist page to reload.</summary>
    public void NotifyWishlistChanged()
    {
    }
}
