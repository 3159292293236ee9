/*
 * Runs the Library page: on load it turns the shell's snapshot into sorted game cards, builds the
 * store filter from saved settings, and splits the cards into an installed section and a paged
 * library section. Search text, the only-installed toggle, store choices and load-more all go
 * through ApplyFilter, which recomputes the shown lists from the cards. The featured carousel
 * merges backend campaigns with library games ranked by popularity and advances on a timer loop.
 * The suggestion overlay draws random games from the filtered cards, and card callbacks route back
 * here to launch games and prefetch metadata.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Featured;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Shell;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.Library;

/// <summary>
/// The Library page: the snapshot's games as cards in an installed and a library section, with
/// store filter, only-installed toggle, search, paging, the featured carousel and "suggest a game".
/// </summary>
public sealed partial class LibraryPageViewModel : ViewModelBase, IPageViewModel, ISearchablePage
{
    /// <summary>
    /// The library section shows this many more cards per page; installed cards are never paged.
    /// </summary>
    internal const int PageSize = 24;
    internal const int FeaturedSlots = 5;
    internal const int SuggestionSlots = 3;
    /// <summary>
    /// Six preview steps of 90 ms each give about 540 ms of shuffling before the picks are
    /// revealed.
    /// </summary>
    private const int SuggestionPreviewSteps = 6;
    private static readonly TimeSpan FeaturedInterval = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan SuggestionPreviewStep = TimeSpan.FromMilliseconds(90);
    private static LocalizationService L => LocalizationService.Instance;

    private readonly MainViewModel _shell;
    private readonly IFeaturedService _featured;
    private readonly IExternalLinkService _externalLinks;
    private readonly IGameMetadataOverlay _metadataOverlay;
    private readonly IIgdbMetadataService _igdbMetadata;
    private readonly UiSettingsStore _uiSettings;
    private readonly GameLaunchService _launchService;
    private readonly GameSessionTracker _sessionTracker;

    /// <summary>
    /// The snapshot last turned into cards; it is compared by reference, so an equal but new
    /// snapshot object still reloads.
    /// </summary>
    private LibrarySnapshot? _shownSnapshot;
    /// <summary>
    /// The task of the last started load, returned to callers that arrive while the snapshot is
    /// unchanged.
    /// </summary>
    private Task? _loadTask;
    private List<GameCardViewModel> _cards = [];
    /// <summary>
    /// Cards that pass the store and search filters, before the installed split and paging; this is
    /// also the suggestion pool.
    /// </summary>
    private List<GameCardViewModel> _filtered = [];
    private IReadOnlyList<FeaturedSlideViewModel> _slides = [];
    private int _featuredIndex;
    /// <summary>
    /// How many non-installed cards are shown; it is reset to PageSize whenever the filter changes.
    /// </summary>
    private int _visibleCount = PageSize;
    private string _search = string.Empty;
    private bool _carouselPaused;
    private bool _carouselRunning;
    /// <summary>
    /// Set while options are changed in bulk, so their change events do not each save and filter
    /// again.
    /// </summary>
    private bool _updatingStoreOptions;

    public LibraryPageViewModel(
        MainViewModel shell,
        IFeaturedService featured,
        IExternalLinkService externalLinks,
        IGameMetadataOverlay metadataOverlay,
        IIgdbMetadataService igdbMetadata,
        UiSettingsStore uiSettings,
        GameLaunchService launchService,
        GameSessionTracker sessionTracker)
    {
        _shell = shell;
        _featured = featured;
        _externalLinks = externalLinks;
        _metadataOverlay = metadataOverlay;
        _igdbMetadata = igdbMetadata;
        _uiSettings = uiSettings;
        _launchService = launchService;
        _sessionTracker = sessionTracker;
        SelectedStoreLabel = L.Get("Common.AllStores");
    }

    [ObservableProperty] public partial string Summary { get; private set; } = string.Empty;
    [ObservableProperty] public partial string LastSyncText { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool ShowConnectAccountsHint { get; private set; }
    [ObservableProperty] public partial bool HasWarning { get; private set; }
    [ObservableProperty] public partial string WarningMessage { get; private set; } = string.Empty;

    [ObservableProperty] public partial FeaturedSlideViewModel? Featured { get; private set; }
    /// <summary>+1 when the carousel moved forward, -1 backward; read by the view's slide animation.</summary>
    [ObservableProperty] public partial int FeaturedDirection { get; private set; } = 1;
    [ObservableProperty] public partial string FeaturedPositionText { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool HasFeatured { get; private set; }

    [ObservableProperty] public partial bool OnlyInstalled { get; set; }
    [ObservableProperty] public partial IReadOnlyList<LibraryStoreOption> StoreOptions { get; private set; } = [];
    [ObservableProperty] public partial string SelectedStoreLabel { get; private set; }
    [ObservableProperty] public partial string GameCountText { get; private set; } = string.Empty;

    [ObservableProperty] public partial IReadOnlyList<GameCardViewModel> InstalledGames { get; private set; } = [];
    [ObservableProperty] public partial bool HasInstalledGames { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<GameCardViewModel> LibraryGames { get; private set; } = [];
    [ObservableProperty] public partial bool HasLibraryGames { get; private set; }
    [ObservableProperty] public partial bool ShowLoadMore { get; private set; }
    [ObservableProperty] public partial bool IsEmpty { get; private set; }
    [ObservableProperty] public partial string EmptyTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial string EmptyMessage { get; private set; } = string.Empty;

    [ObservableProperty] public partial bool ShowSuggestPrompt { get; private set; }
    [ObservableProperty] public partial bool IsSuggestionOpen { get; private set; }
    [ObservableProperty] public partial IReadOnlyList<GameSuggestionViewModel> Suggestions { get; private set; } = [];
    [ObservableProperty] public partial bool HasSuggestions { get; private set; }
    [ObservableProperty] public partial bool CanRefreshSuggestions { get; private set; }

    public string ConnectAccountsHint => L.Get("Library.ConnectAccountsHint");
    public string SuggestionTitle => L.Get("Library.SuggestTitle");
    public string SuggestionSubtitle => L.Get("Library.SuggestSubtitle");

    /// <summary>
    /// Rebuilds the cards when the shell's snapshot changed since the last load; a call during a
    /// load waits for that load.
    /// </summary>
    public Task LoadAsync()
    {
        // Called on every load, but the loop starts only once per page.
        StartCarousel();
        var snapshot = _shell.Snapshot;
        // A null snapshot, or the one already shown, keeps the current cards.
        if (snapshot is not null && !ReferenceEquals(snapshot, _shownSnapshot))
        {
            _shownSnapshot = snapshot;
            _loadTask = LoadSnapshotAsync(snapshot);
        }

        return _loadTask ?? Task.CompletedTask;
    }

    private async Task LoadSnapshotAsync(LibrarySnapshot snapshot)
    {
        // Provider ids must be unique here, since ToDictionary throws on a duplicate key.
        var providers = snapshot.Providers.ToDictionary(provider => provider.Id, StringComparer.Ordinal);
        // The metadata overlay is applied to each game before its card is built, and cards are
        // sorted by title ignoring case.
        _cards = snapshot.Games
            .Select(game => new GameCardViewModel(_metadataOverlay.Resolve(game), providers, _shell.OpenGame, PlayAsync, PrefetchAsync))
            .OrderBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // Counts only stores that own at least one game, not every provider in the snapshot.
        var storeCount = _cards.SelectMany(card => card.Stores).Select(store => store.StoreId).Distinct().Count();
        Summary = L.Format(
            "Library.Summary",
            DisplayFormat.CountLabel(_cards.Count, L.Get("Library.GameSingular"), L.Get("Library.GamePlural")),
            DisplayFormat.CountLabel(storeCount, L.Get("Common.StoreSingular"), L.Get("Common.StorePlural")));
        LastSyncText = L.Format("Library.LastSync", snapshot.SyncedAt.ToLocalTime().ToString("g", L.Culture));
        // Games added by hand need no account, so only store accounts count for the hint.
        ShowConnectAccountsHint = !snapshot.Providers.Any(provider => provider.Id != "local" && !provider.IsDemo && provider.IsAccountLinked);
        // The stores whose library could not be read this time.
        HasWarning = snapshot.Warnings is { Count: > 0 };
        WarningMessage = string.Join(Environment.NewLine, snapshot.Warnings ?? []);
        // Store options are rebuilt before filtering because ApplyFilter reads their selection,
        // and featured slides load last because they look up cards.
        BuildStoreOptions(snapshot);
        ApplyFilter(resetPaging: true);
        await LoadFeaturedAsync();
    }

    public void ApplySearch(string text)
    {
        // A null text clears the search, and surrounding spaces are dropped.
        _search = text?.Trim() ?? string.Empty;
        ApplyFilter(resetPaging: true);
    }

    public void PauseFeaturedCarousel() => _carouselPaused = true;

    public void ResumeFeaturedCarousel() => _carouselPaused = false;

    /// <summary>
    /// Toggling only-installed filters again and returns to the first page.
    /// </summary>
    partial void OnOnlyInstalledChanged(bool value) => ApplyFilter(resetPaging: true);

    [RelayCommand]
    private Task RefreshAsync() => _shell.RefreshAsync();

    [RelayCommand]
    private void ConnectAccounts() => _shell.ActivateNavigation(NavigationKey.Settings);

    [RelayCommand]
    private void NextFeatured() => MoveFeatured(1);

    [RelayCommand]
    private void PreviousFeatured() => MoveFeatured(-1);

    [RelayCommand]
    private void LoadMore()
    {
        // Each click shows one more page, 24 then 48 then 72 cards, while the current filter is
        // kept.
        _visibleCount += PageSize;
        ApplyFilter(resetPaging: false);
    }

    [RelayCommand]
    private void ClearStoreFilter()
    {
        // All options are cleared under the guard, then the selection is saved and filtered once.
        _updatingStoreOptions = true;
        foreach (var option in StoreOptions)
        {
            option.IsSelected = false;
        }

        _updatingStoreOptions = false;
        OnStoreSelectionChanged();
    }

    /// <summary>
    /// Opens the overlay, shuffles covers of the shown games through the slots for a moment, then
    /// reveals a different random game in each slot.
    /// </summary>
    [RelayCommand]
    private async Task SuggestGameAsync()
    {
        // Suggestions come from the filtered cards, or from all cards when the filter matches
        // none.
        var pool = _filtered.Count > 0 ? _filtered : _cards;
        if (pool.Count == 0)
        {
            return;
        }

        // The slots are made once and reused, so each refresh animates the same slot objects.
        if (Suggestions.Count == 0)
        {
            Suggestions = Enumerable.Range(0, SuggestionSlots).Select(_ => new GameSuggestionViewModel()).ToArray();
            HasSuggestions = true;
        }

        IsSuggestionOpen = true;
        CanRefreshSuggestions = false;
        // Ordering by a random key shuffles the pool, and up to three distinct games are picked.
        var picks = pool.OrderBy(_ => Random.Shared.Next()).Take(SuggestionSlots).ToList();
        // With fewer games than slots, the spare slots are hidden: two games hide the third slot.
        for (var slot = picks.Count; slot < Suggestions.Count; slot++)
        {
            Suggestions[slot].IsSlotVisible = false;
        }

        for (var step = 0; step < SuggestionPreviewSteps; step++)
        {
            for (var slot = 0; slot < picks.Count; slot++)
            {
                // Preview covers are drawn with repeats allowed and need not match the final
                // picks.
                Suggestions[slot].SetPreview(pool[Random.Shared.Next(pool.Count)].Game);
            }

            await Task.Delay(SuggestionPreviewStep);
        }

        for (var slot = 0; slot < picks.Count; slot++)
        {
            Suggestions[slot].Reveal(L.Format("Library.SuggestionHeading", slot + 1), picks[slot].Game, OpenSuggestion);
        }

        // Refresh is offered only when the pool holds more games than were picked: with three
        // games it stays off, with four it is on.
        CanRefreshSuggestions = pool.Count > picks.Count;
    }

    [RelayCommand]
    private void CloseSuggestion() => IsSuggestionOpen = false;

    private void OpenSuggestion(Game game)
    {
        IsSuggestionOpen = false;
        _shell.OpenGame(game);
    }

    private void BuildStoreOptions(LibrarySnapshot snapshot)
    {
        // Store ids saved from an earlier session pre-select their options.
        var saved = (_uiSettings.LibraryStoresV2 ?? []).ToHashSet(StringComparer.Ordinal);
        // Only providers owning at least one card become options.
        var owning = _cards.SelectMany(card => card.Stores).Select(store => store.StoreId).ToHashSet(StringComparer.Ordinal);
        foreach (var option in StoreOptions)
        {
            // The old options are unhooked so they no longer trigger filtering once replaced.
            option.PropertyChanged -= OnStoreOptionChanged;
        }

        StoreOptions = snapshot.Providers
            .Where(provider => owning.Contains(provider.Id))
            .OrderBy(provider => provider.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(provider => new LibraryStoreOption(provider.Id, provider.Name, saved.Contains(provider.Id)))
            .ToArray();
        foreach (var option in StoreOptions)
        {
            option.PropertyChanged += OnStoreOptionChanged;
        }

        UpdateStoreLabel();
    }

    private void OnStoreOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes react, and not during a bulk clear.
        if (e.PropertyName == nameof(LibraryStoreOption.IsSelected) && !_updatingStoreOptions)
        {
            OnStoreSelectionChanged();
        }
    }

    /// <summary>Saves the chosen stores (none chosen is saved as no filter) and filters again.</summary>
    private void OnStoreSelectionChanged()
    {
        var selected = StoreOptions.Where(option => option.IsSelected).Select(option => option.Key).ToArray();
        _uiSettings.LibraryStoresV2 = selected.Length == 0 ? null : selected;
        UpdateStoreLabel();
        ApplyFilter(resetPaging: true);
    }

    private void UpdateStoreLabel()
    {
        var selected = StoreOptions.Where(option => option.IsSelected).ToList();
        // No selection reads as all stores, one shows that store's label, and more show a count.
        SelectedStoreLabel = selected.Count switch
        {
            0 => L.Get("Common.AllStores"),
            1 => selected[0].Label,
            var count => L.Format("Library.StoresSelected", count),
        };
    }

    private void ApplyFilter(bool resetPaging)
    {
        if (resetPaging)
        {
            _visibleCount = PageSize;
        }

        // An empty store set means no store filter; otherwise a card passes when any of its stores
        // is selected.
        var stores = StoreOptions.Where(option => option.IsSelected).Select(option => option.Key).ToHashSet(StringComparer.Ordinal);
        // Search keeps cards whose title contains the text anywhere, ignoring case in the current
        // culture.
        _filtered = _cards
            .Where(card => stores.Count == 0 || card.Stores.Any(store => stores.Contains(store.StoreId)))
            .Where(card => _search.Length == 0 || card.Title.Contains(_search, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        var installed = _filtered.Where(card => card.IsInstalled).ToList();
        // With only-installed on, the library section is empty and only installed cards remain.
        var rest = OnlyInstalled ? [] : _filtered.Where(card => !card.IsInstalled).ToList();

        InstalledGames = installed;
        HasInstalledGames = installed.Count > 0;
        LibraryGames = rest.Take(_visibleCount).ToList();
        HasLibraryGames = LibraryGames.Count > 0;
        // Load more shows while cards remain beyond the page: 30 library cards with 24 visible
        // show it, and exactly 24 do not.
        ShowLoadMore = rest.Count > _visibleCount;
        // The count includes library cards hidden by paging.
        var shown = installed.Count + rest.Count;
        GameCountText = DisplayFormat.CountLabel(shown, L.Get("Library.GameSingular"), L.Get("Library.GamePlural"));
        // Before the first snapshot, the page is not marked empty.
        IsEmpty = _shownSnapshot is not null && shown == 0;
        // No cards at all gives the empty-library texts; cards that all fail the filter give the
        // no-match texts.
        EmptyTitle = L.Get(_cards.Count == 0 ? "Library.EmptyTitle" : "Library.NoMatchTitle");
        EmptyMessage = L.Get(_cards.Count == 0 ? "Library.EmptyMessage" : "Library.NoMatchMessage");
        ShowSuggestPrompt = _filtered.Count > 0;
    }

    /// <summary>
    /// The carousel: the backend's featured slides first (tied to a library game when they name
    /// one), then library games by IGDB popularity, one slide per game, up to FeaturedSlots.
    /// </summary>
    private async Task LoadFeaturedAsync()
    {
        IReadOnlyList<FeaturedSlide> slides = [];
        try
        {
            // A failed request leaves the slide list empty, so the carousel is made of library
            // games only.
            slides = await _featured.GetSlidesAsync("pt-BR");
        }
        catch (Exception)
        {
        }

        // Each campaign is tied to a library card when FindCard finds one.
        var campaigns = slides
            .Select(slide => FeaturedSlideViewModel.FromCampaign(slide, FindCard(slide), _externalLinks))
            .ToList();

        // Only cards with an IGDB id are sent, each id once.
        var igdbIds = _cards.Select(card => card.Game.Metadata.IgdbId).OfType<int>().Distinct().ToList();
        IReadOnlyDictionary<int, double> popularity = new Dictionary<int, double>();
        try
        {
            // No request is made when no card has an IGDB id, and popularity then stays empty.
            if (igdbIds.Count > 0)
            {
                popularity = await _featured.GetPopularityAsync(igdbIds);
            }
        }
        catch (Exception)
        {
        }

        // Cards without a known popularity rank as 0, and cards with equal popularity follow title
        // order.
        var games = _cards
            .OrderByDescending(card => card.Game.Metadata.IgdbId is int id && popularity.TryGetValue(id, out var value) ? value : 0)
            .ThenBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(card => FeaturedSlideViewModel.FromGame(card))
            .ToList();

        // Slides are keyed by their game's IGDB id, or else by their title, when merged.
        _slides = FeaturedSlotMerger.Merge<FeaturedSlideViewModel>(campaigns, games, FeaturedSlots, slide => slide.GameIgdbId?.ToString() ?? slide.Title);
        // A new load always starts at the first slide.
        _featuredIndex = 0;
        ShowFeatured(1);
    }

    /// <summary>
    /// Matches by IGDB id first, then by exact title ignoring case; with no id match and a blank
    /// title the result is null.
    /// </summary>
    private GameCardViewModel? FindCard(FeaturedSlide slide) =>
        (slide.GameIgdbId is int id ? _cards.FirstOrDefault(card => card.Game.Metadata.IgdbId == id) : null)
        ?? (string.IsNullOrWhiteSpace(slide.GameTitle)
            ? null
            : _cards.FirstOrDefault(card => string.Equals(card.Title, slide.GameTitle, StringComparison.CurrentCultureIgnoreCase)));

    private void MoveFeatured(int direction)
    {
        // With zero or one slide there is nothing to move to.
        if (_slides.Count < 2)
        {
            return;
        }

        // Adding the count keeps the index non-negative: with 5 slides at index 0, moving back
        // gives (0 - 1 + 5) % 5 = 4.
        _featuredIndex = (_featuredIndex + direction + _slides.Count) % _slides.Count;
        ShowFeatured(direction);
    }

    private void ShowFeatured(int direction)
    {
        HasFeatured = _slides.Count > 0;
        // The position is shown one-based, as 1 / 5 for the first of five.
        FeaturedPositionText = HasFeatured ? $"{_featuredIndex + 1} / {_slides.Count}" : string.Empty;
        // The direction is set first: the view animates when Featured changes and reads it then.
        FeaturedDirection = direction;
        Featured = HasFeatured ? _slides[_featuredIndex] : null;
    }

    /// <summary>Advances the carousel every few seconds while the page is shown and the pointer is not over it.</summary>
    private async void StartCarousel()
    {
        // The flag is never cleared, so only one loop runs for the page's lifetime.
        if (_carouselRunning)
        {
            return;
        }

        _carouselRunning = true;
        while (true)
        {
            await Task.Delay(FeaturedInterval);
            // Ticks still pass while paused or while another page is shown; they just do not move
            // the slide.
            if (!_carouselPaused && ReferenceEquals(_shell.CurrentPage, this))
            {
                MoveFeatured(1);
            }
        }
    }

    private async Task PlayAsync(Game game)
    {
        // A successful launch starts a session; a failed one shows its error, or its message when
        // there is no error.
        var result = await _launchService.LaunchAsync(game);
        if (result.Success)
        {
            _sessionTracker.Begin(game);
        }
        else
        {
            _shell.ShowNotification(result.Error ?? result.Message);
        }
    }

    /// <summary>Fetches the game's IGDB metadata into the overlay, so its page opens with it.</summary>
    private async Task PrefetchAsync(Game game)
    {
        try
        {
            // The lookup is by title and release year, and a failure leaves the overlay as it was.
            var metadata = await _igdbMetadata.GetAsync(game.Title, game.Metadata.ReleaseYear);
            _metadataOverlay.Apply(game.Id, metadata);
        }
        catch (Exception)
        {
        }
    }
}
