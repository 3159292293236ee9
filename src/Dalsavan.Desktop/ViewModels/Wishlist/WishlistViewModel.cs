/*
 * Shows the wishlist as cards, each pairing a stored wishlist item with a library game or with a
 * game built from the item, and keeps the ignored items in a second list. ReloadAsync rebuilds
 * both lists from the repository, reuses existing cards by game id and returns only the new ones.
 * RefreshCardsAsync then prices those cards one at a time and, when online, asks the monitor
 * service to check targets. ApplyView turns the full card list into the visible Items after every
 * change of search, filter, sort or data. Local edits go to the repository first and are then
 * pushed to the backend through the sync service.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Steam;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.Deals;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Wishlist;

namespace Dalsavan.Desktop.ViewModels.Wishlist;

/// <summary>
/// The wishlist page: the wishlist file's items as cards joined to the library's games, their best
/// offers, targets, the removed (ignored) items, and the Steam wishlist import.
/// </summary>
public sealed partial class WishlistViewModel : ViewModelBase, IPageViewModel, ISearchablePage
{
    private static LocalizationService L => LocalizationService.Instance;
    private readonly IWishlistRepository _repository;
    private readonly IGamePriceService _prices;
    private readonly ISteamStoreMetadataService _steamStore;
    private readonly IBackendConnectionService _connection;
    private readonly IBackendAccountService _backend;
    private readonly WishlistBackendSyncService _sync;
    private readonly WishlistMonitorService _monitor;
    private readonly UiSettingsStore _uiSettings;
    private readonly MainViewModel _shell;
    /// <summary>
    /// Every card in repository order, before search, filter and sort are applied; Items holds the
    /// visible subset.
    /// </summary>
    private List<WishlistCardViewModel> _cards = [];
    private string _search = string.Empty;
    /// <summary>
    /// The flag is set before the first sync, so later loads skip SyncAllAsync even if that sync
    /// throws.
    /// </summary>
    private bool _synced;

    public WishlistViewModel(
        IWishlistRepository repository,
        IGamePriceService prices,
        ISteamStoreMetadataService steamStore,
        IBackendConnectionService connection,
        IBackendAccountService backend,
        WishlistBackendSyncService sync,
        WishlistMonitorService monitor,
        UiSettingsStore uiSettings,
        MainViewModel shell)
    {
        _repository = repository;
        _prices = prices;
        _steamStore = steamStore;
        _connection = connection;
        _backend = backend;
        _sync = sync;
        _monitor = monitor;
        _uiSettings = uiSettings;
        _shell = shell;
        SortOptions =
        [
            new("added", L.Get("Wishlist.SortAdded")),
            new("price", L.Get("Wishlist.SortPrice")),
            new("discount", L.Get("Wishlist.SortDiscount")),
            new("title", L.Get("Wishlist.SortTitle"))
        ];
        // Assigning the field rather than the property restores the saved sort without running
        // OnSelectedSortOptionChanged during construction. An unknown saved key falls back to the
        // first option, which is the added order.
        _selectedSortOption = SortOptions.FirstOrDefault(option => option.Key == uiSettings.WishlistSort) ?? SortOptions[0];
        UpdateOffline();
        // The handler posts to the UI thread, so the offline flags change there whichever thread
        // raises Changed.
        _connection.Changed += (_, _) => Dispatcher.UIThread.Post(UpdateOffline);
    }

    public IReadOnlyList<DealSortOption> SortOptions { get; }
    public ObservableCollection<WishlistCardViewModel> Items { get; } = [];
    public ObservableCollection<IgnoredWishlistItemViewModel> IgnoredItems { get; } = [];

    [ObservableProperty] private DealSortOption _selectedSortOption;
    [ObservableProperty] private bool _onlyDiscounted;
    [ObservableProperty] private string _summaryText = string.Empty;
    [ObservableProperty] private bool _hasItems;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private bool _hasIgnoredItems;
    [ObservableProperty] private bool _isOffline;
    [ObservableProperty] private string _offlineMessage = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RefreshButtonText))]
    private bool _isRefreshing;
    [ObservableProperty] private bool _isImporting;
    [ObservableProperty] private bool _isImportStatusVisible;
    [ObservableProperty] private bool _isImportIndeterminate;
    [ObservableProperty] private double _importProgress;
    [ObservableProperty] private string _importStatusText = string.Empty;

    public string RefreshButtonText => L.Get(IsRefreshing ? "Wishlist.Updating" : "Wishlist.RefreshPrices");
    /// <summary>
    /// This value is computed from _cards, so ApplyView raises its change notification by hand.
    /// </summary>
    public bool IsRefreshAvailable => _cards.Count > 0;

    /// <summary>
    /// The first load syncs with the backend; every load picks up items added elsewhere (the game
    /// page) and fetches the prices of the cards it has not priced yet.
    /// </summary>
    public async Task LoadAsync()
    {
        if (!_synced)
        {
            _synced = true;
            await _sync.SyncAllAsync();
        }

        // Only the cards created by this reload are priced; cards already shown keep their prices
        // until a manual refresh.
        await RefreshCardsAsync(await ReloadAsync());
    }

    public void ApplySearch(string text)
    {
        _search = text.Trim();
        ApplyView();
    }

    partial void OnSelectedSortOptionChanged(DealSortOption value)
    {
        _uiSettings.WishlistSort = value.Key;
        ApplyView();
    }

    partial void OnOnlyDiscountedChanged(bool value) => ApplyView();

    [RelayCommand]
    private Task RefreshPricesAsync() => RefreshCardsAsync(_cards.ToArray());

    [RelayCommand]
    private void ExploreDeals() => _shell.ActivateNavigation(NavigationKey.Deals);

    [RelayCommand]
    private async Task ImportSteamAsync()
    {
        IsImporting = true;
        IsImportStatusVisible = true;
        IsImportIndeterminate = true;
        ImportProgress = 0;
        ImportStatusText = L.Get("Wishlist.ImportLoading");
        try
        {
            var appIds = await _backend.GetSteamWishlistAsync();
            // Removed items count as known, so an import never brings back what the user removed.
            var known = (await _repository.GetAllAsync()).Concat(await _repository.GetIgnoredAsync()).ToList();
            var knownIds = known.Where(item => item.SteamAppId is not null).Select(item => item.SteamAppId!.Value).ToHashSet();
            var knownKeys = known.Select(item => GameIdentity.CreateKey(item.Title)).ToHashSet(StringComparer.Ordinal);
            // Using HashSet.Add as the filter drops ids that are already known as well as repeats
            // within the Steam list. For example, ids [10, 20, 10] with 20 known give fresh =
            // [10].
            var fresh = appIds.Where(knownIds.Add).ToList();
            IsImportIndeterminate = false;
            var added = 0;
            for (var index = 0; index < fresh.Count; index++)
            {
                ImportStatusText = L.Format("Wishlist.ImportProgress", index + 1, fresh.Count);
                // Progress is the share finished before this item: with 4 items it shows 0, 25, 50
                // and 75, then 100 after the loop.
                ImportProgress = index * 100d / fresh.Count;
                SteamStoreMetadata metadata;
                // An app whose store data cannot be fetched is skipped without stopping the
                // import.
                try { metadata = await _steamStore.GetAsync(fresh[index]); }
                catch { continue; }
                // Nameless apps are skipped, and so are titles whose match key is already on
                // either list, which keeps a game added by hand without a Steam id from being
                // duplicated. The Add call also reserves the key against later apps in the same
                // import.
                if (string.IsNullOrWhiteSpace(metadata.Name) || !knownKeys.Add(GameIdentity.CreateKey(metadata.Name))) continue;
                var item = new WishlistItem
                {
                    GameId = GameIdentity.CreateId(metadata.Name),
                    Title = metadata.Name,
                    SteamAppId = fresh[index],
                    CoverUrl = string.IsNullOrWhiteSpace(metadata.CoverUrl) ? null : metadata.CoverUrl
                };
                // Each item is saved locally and then pushed, and it is counted only after both
                // succeed. A throw here ends the whole import with the failed message, and items
                // already added stay.
                await _repository.AddAsync(item);
                await _sync.PushAsync(item);
                added++;
            }

            ImportProgress = 100;
            ImportStatusText = L.Format("Wishlist.ImportDone", added);
            // The reload returns the imported cards, which are then priced.
            await RefreshCardsAsync(await ReloadAsync());
        }
        catch (Exception error)
        {
            ImportStatusText = L.Format("Wishlist.ImportFailed", error.Message);
        }
        finally
        {
            // IsImportStatusVisible is left set, so the final status text stays on screen.
            IsImporting = false;
        }
    }

    /// <summary>
    /// Rebuilds the lists from the file, keeping the cards (and prices) of items already shown;
    /// returns the cards that are new.
    /// </summary>
    private async Task<IReadOnlyList<WishlistCardViewModel>> ReloadAsync()
    {
        var items = await _repository.GetAllAsync();
        var ignored = await _repository.GetIgnoredAsync();
        var snapshot = _shell.Snapshot;
        // Without a library snapshot, the cards get an empty provider lookup.
        var providers = snapshot?.Providers.ToDictionary(provider => provider.Id, StringComparer.Ordinal)
            ?? new Dictionary<string, ProviderInfo>(StringComparer.Ordinal);
        var existing = _cards.ToDictionary(card => card.Item.GameId, StringComparer.Ordinal);
        var created = new List<WishlistCardViewModel>();
        var cards = new List<WishlistCardViewModel>();
        foreach (var item in items)
        {
            // A reused card only takes the item's new data; its game and its price stay as they
            // were.
            if (existing.TryGetValue(item.GameId, out var card))
            {
                card.ApplyItem(item);
            }
            else
            {
                // The card's callbacks start removal and target saving without awaiting them.
                card = new WishlistCardViewModel(item, FindGame(snapshot, item), providers,
                    card => _ = RemoveAsync(card), card => _ = SaveTargetAsync(card), _shell.OpenGame);
                created.Add(card);
            }

            cards.Add(card);
        }

        // Cards whose items are no longer in the repository drop out at this point.
        _cards = cards;
        IgnoredItems.Clear();
        foreach (var item in ignored)
        {
            IgnoredItems.Add(new IgnoredWishlistItemViewModel(
                item.GameId,
                item.Title,
                L.Format("Wishlist.RemovedOn", (item.IgnoredAt ?? DateTimeOffset.UtcNow).ToLocalTime().ToString("d", L.Culture)),
                new AsyncRelayCommand(() => RestoreAsync(item))));
        }

        HasIgnoredItems = IgnoredItems.Count > 0;
        ApplyView();
        return created;
    }

    /// <summary>
    /// The library's game when the item is one of them; otherwise a catalog entry built from the
    /// item, so every card can show prices and open a page.
    /// </summary>
    private static Game FindGame(LibrarySnapshot? snapshot, WishlistItem item)
    {
        var key = GameIdentity.CreateKey(item.Title);
        // The item is matched by id first and then by the title's match key, so an entry whose id
        // differs from the library's still joins the owned game.
        return snapshot?.Games.FirstOrDefault(game => game.Id == item.GameId)
            ?? snapshot?.Games.FirstOrDefault(game => game.MatchKey == key)
            ?? new Game
            {
                Id = item.GameId,
                Title = item.Title,
                MatchKey = key,
                Metadata = new GameMetadata { Title = item.Title, CoverUrl = item.CoverUrl }
            };
    }

    private async Task RefreshCardsAsync(IReadOnlyList<WishlistCardViewModel> cards)
    {
        // With no cards the method returns before IsRefreshing is set, so the flag does not
        // flicker.
        if (cards.Count == 0) return;
        IsRefreshing = true;
        try
        {
            // The offline state is read once, so the whole batch is priced the same way even if
            // the connection changes midway.
            var offline = _connection.IsOffline;
            // Cards are priced one after another, and each shows its own loading state while its
            // turn runs.
            foreach (var card in cards)
            {
                card.IsPriceLoading = true;
                await RefreshCardAsync(card, offline);
                card.IsPriceLoading = false;
            }

            ApplyView();
            if (!offline)
            {
                // Targets are checked only after online prices have been fetched.
                await CheckTargetsAsync(cards);
            }
        }
        finally
        {
            IsRefreshing = false;
        }
    }

    private async Task RefreshCardAsync(WishlistCardViewModel card, bool offline)
    {
        // Offline, or when the backend fails, the last offer the card showed is kept, else the one
        // the cached library holds.
        var cached = card.BestOffer ?? card.Game?.BestOffer;
        try
        {
            if (offline)
            {
                card.ApplyOfflinePrice(cached);
                return;
            }

            var offers = await _prices.GetOffersAsync(card.Game!);
            // The cheapest offer priced above zero wins, so zero-priced listings are ignored; for
            // example, offers of 0, 14.99 and 9.99 give 9.99.
            card.ApplyOffer(offers.Where(offer => offer.Price > decimal.Zero).MinBy(offer => offer.Price));
        }
        catch
        {
            card.ApplyOfflinePrice(cached);
            return;
        }

        // Store status is fetched only after an online price fetch has succeeded, and a failure
        // here leaves the price in place.
        if (card.Item.SteamAppId is { } appId)
        {
            try { card.ApplyStoreStatus(await _steamStore.GetAsync(appId)); }
            catch { }
        }
    }

    private async Task CheckTargetsAsync(IEnumerable<WishlistCardViewModel> cards)
    {
        var list = cards.ToList();
        // The monitor gets each card's item with its current best offer and returns the items it
        // changed, which are matched back to their cards by game id.
        var notified = await _monitor.CheckAsync(list.Select(card => (card.Item, card.BestOffer)));
        foreach (var item in notified)
        {
            list.FirstOrDefault(card => card.Item.GameId == item.GameId)?.ApplyItem(item);
        }
    }

    /// <summary>
    /// A blank box clears the target; anything else must be a price of zero or more, with a comma
    /// or a point before the cents.
    /// </summary>
    internal async Task SaveTargetAsync(WishlistCardViewModel card)
    {
        var text = card.TargetPriceText?.Trim() ?? string.Empty;
        decimal? target = null;
        if (text.Length > 0)
        {
            // Commas become points, and only digits with at most one decimal point are accepted in
            // the invariant culture. So "12,50" saves 12.50, while "-5", "1,234.50" and "12 €" are
            // all rejected.
            if (!decimal.TryParse(text.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            {
                card.SetTargetError(L.Get("Wishlist.InvalidTarget"));
                return;
            }

            target = value;
        }

        var item = card.Item;
        // The copy keeps the last-notification fields. The currency comes from the best offer, or
        // from the item's previous target currency when there is no offer.
        item = WishlistMonitorService.Copy(item, target, card.BestOffer?.Currency ?? item.TargetCurrency,
            item.LastNotifiedPrice, item.LastNotifiedTarget, item.LastNotifiedAt);
        // The item is saved locally and shown on the card before the backend push, so the card
        // already shows the target if the push throws.
        await _repository.AddAsync(item);
        card.ApplyItem(item);
        await _sync.PushAsync(item);
        if (!_connection.IsOffline)
        {
            // The check runs straight away, so a target that the current price already meets
            // reaches the monitor without waiting for the next refresh.
            await CheckTargetsAsync([card]);
        }
    }

    /// <summary>
    /// The item moves to the ignored list, where it can be restored.
    /// </summary>
    internal async Task RemoveAsync(WishlistCardViewModel card)
    {
        // The reload removes the card, so no prices need fetching.
        await _repository.RemoveAsync(card.Item.GameId);
        await _sync.DeleteAsync(card.Item.GameId);
        await ReloadAsync();
    }

    private async Task RestoreAsync(WishlistItem item)
    {
        await _repository.RestoreAsync(item.GameId);
        // A restored item gets a new card, so it is pushed to the backend and priced; the other
        // cards are left alone.
        var created = await ReloadAsync();
        foreach (var card in created)
        {
            await _sync.PushAsync(card.Item);
        }

        await RefreshCardsAsync(created);
    }

    private void ApplyView()
    {
        IEnumerable<WishlistCardViewModel> view = _cards;
        // Filters run before sorting. SummaryText and IsEmpty still describe all cards, so a
        // search with no match leaves IsEmpty false while HasItems is false.
        if (OnlyDiscounted) view = view.Where(card => card.IsDiscounted);
        if (_search.Length > 0) view = view.Where(card => card.Title.Contains(_search, StringComparison.CurrentCultureIgnoreCase));
        view = SelectedSortOption.Key switch
        {
            // Cards without an offer go last.
            "price" => view.OrderBy(card => card.BestOffer is null).ThenBy(card => card.BestOffer?.Price),
            "discount" => view.OrderByDescending(card => card.BestOffer?.DiscountPercent ?? -1),
            "title" => view.OrderBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => view.OrderByDescending(card => card.Item.AddedAt)
        };
        // Items is rebuilt in full on every change, so bound views see a clear followed by adds.
        Items.Clear();
        foreach (var card in view) Items.Add(card);
        HasItems = Items.Count > 0;
        IsEmpty = _cards.Count == 0;
        SummaryText = L.Format("Wishlist.Summary",
            DisplayFormat.CountLabel(_cards.Count, L.Get("Wishlist.GameSingular"), L.Get("Wishlist.GamePlural")),
            _cards.Count(card => card.IsDiscounted));
        OnPropertyChanged(nameof(IsRefreshAvailable));
    }

    private void UpdateOffline()
    {
        IsOffline = _connection.IsOffline;
        // A blank connection message falls back to the page's own offline text.
        OfflineMessage = string.IsNullOrWhiteSpace(_connection.Message) ? L.Get("Wishlist.OfflineText") : _connection.Message;
    }
}
