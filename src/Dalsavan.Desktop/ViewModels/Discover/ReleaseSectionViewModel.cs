/*
 * Fills one release window with cards from the IGDB metadata service. LoadAsync takes the first
 * batch once, and LoadMoreCommand appends pages offset by the number of cards already shown. Both
 * go through FetchAsync, which owns IsLoading, appends the cards and sets the empty or failure
 * message. Each card carries a command that opens a Game with no ownerships, built from the
 * release.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Metadata;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.Discover;

/// <summary>
/// One release window ("recent", "upcoming"): its first releases, then more a page at a time.
/// </summary>
public sealed partial class ReleaseSectionViewModel : ObservableObject
{
    private const int PageSize = 12;
    private readonly IIgdbMetadataService _igdb;
    private readonly Action<Game> _openGame;
    /// <summary>
    /// Set only after a successful first fetch, so a failed first load is tried again on the next
    /// LoadAsync.
    /// </summary>
    private bool _loaded;

    public ReleaseSectionViewModel(IIgdbMetadataService igdb, string window, string title, Action<Game> openGame)
    {
        _igdb = igdb;
        _openGame = openGame;
        Window = window;
        Title = title;
    }

    public string Window { get; }
    public string Title { get; }
    public ObservableCollection<ReleaseCardViewModel> Cards { get; } = [];

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _message = string.Empty;

    public async Task LoadAsync()
    {
        if (_loaded) return;
        if (await FetchAsync(() => _igdb.GetReleasesAsync(Window)) is { } releases)
        {
            _loaded = true;
            // Any non-empty first batch allows more, whatever its size; the page-size rule applies
            // only to later pages.
            HasMore = releases.Count > 0;
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // The offset is Cards.Count, which includes the first batch. Example: with 20 cards shown,
        // this asks for up to 12 releases starting at index 20.
        if (await FetchAsync(() => _igdb.GetReleasesPageAsync(Window, Cards.Count, PageSize)) is { } page)
        {
            // A short page ends the window. A full page of 12 keeps HasMore true even if the next
            // page turns out empty.
            HasMore = page.Count == PageSize;
        }
    }

    private async Task<IReadOnlyList<ReleaseGameSummary>?> FetchAsync(Func<Task<IReadOnlyList<ReleaseGameSummary>>> fetch)
    {
        IsLoading = true;
        try
        {
            var releases = await fetch();
            foreach (var release in releases) Cards.Add(ToCard(release));
            // The empty message depends on all cards so far, not only on this batch.
            Message = Cards.Count == 0 ? LocalizationService.Instance.Get("Discover.Empty") : string.Empty;
            return releases;
        }
        catch (Exception error)
        {
            Message = LocalizationService.Instance.Format("Discover.Failed", error.Message);
            // Null tells both callers the fetch failed, so _loaded and HasMore stay as they were.
            return null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// A release opens as a catalog entry: a game with no ownerships, built from what IGDB gave.
    /// </summary>
    private ReleaseCardViewModel ToCard(ReleaseGameSummary release)
    {
        var game = new Game
        {
            Id = GameIdentity.CreateId(release.Title),
            Title = release.Title,
            MatchKey = GameIdentity.CreateKey(release.Title),
            Metadata = new GameMetadata
            {
                Title = release.Title,
                CoverUrl = release.CoverUrl,
                ReleaseDate = release.ReleaseDate,
                ReleaseYear = release.ReleaseDate?.Year,
                Platforms = release.Platforms,
                IgdbId = release.IgdbId,
                MetadataSource = "IGDB"
            }
        };
        return new ReleaseCardViewModel(
            release.Title,
            release.CoverUrl ?? string.Empty,
            DisplayFormat.Date(release.ReleaseDate),
            DisplayFormat.Platforms(release.Platforms),
            DisplayFormat.Initials(release.Title),
            new RelayCommand(() => _openGame(game)));
    }
}
