/*
 * Turns the promotions found for the shell's current library snapshot into deal cards, then
 * derives the visible list by store filter, search text and sort. LoadAsync fetches once per
 * snapshot and rebuilds the store options. Every later change to search, sort or a store tick only
 * reruns ApplyView over the cached _cards. The sort key and the ticked stores are written to
 * UiSettingsStore as they change, and the constructor reads the sort back.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dalsavan.Application.Library;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;

namespace Dalsavan.Desktop.ViewModels.Deals;

/// <summary>
/// The Deals page: the promotions found for the library's games, sorted and filtered by store,
/// with the choice of both kept in UiSettingsStore.
/// </summary>
public sealed partial class DealsViewModel : ViewModelBase, IPageViewModel, ISearchablePage
{
    private static LocalizationService L => LocalizationService.Instance;
    private readonly IPromotionService _promotions;
    private readonly UiSettingsStore _uiSettings;
    private readonly MainViewModel _shell;
    /// <summary>
    /// Every card from the last load, unfiltered; Deals holds only the filtered and sorted view of
    /// it.
    /// </summary>
    private List<DealCardViewModel> _cards = [];
    /// <summary>
    /// The snapshot the cards were built from. It is compared by reference, so any new snapshot
    /// object triggers a new search.
    /// </summary>
    private LibrarySnapshot? _loadedSnapshot;
    private string _search = string.Empty;

    public DealsViewModel(IPromotionService promotions, UiSettingsStore uiSettings, MainViewModel shell)
    {
        _promotions = promotions;
        _uiSettings = uiSettings;
        _shell = shell;
        SortOptions =
        [
            new("discount", L.Get("Deals.SortDiscount")),
            new("price", L.Get("Deals.SortPrice")),
            new("ending", L.Get("Deals.SortEnding")),
            new("title", L.Get("Deals.SortTitle"))
        ];
        // Assigned through the backing field, so the change handler does not run here: nothing is
        // saved back and ApplyView does not run before any cards exist. An unknown saved key falls
        // back to the first option, discount.
        _selectedSortOption = SortOptions.FirstOrDefault(option => option.Key == uiSettings.DealsSort) ?? SortOptions[0];
    }

    public IReadOnlyList<DealSortOption> SortOptions { get; }
    public ObservableCollection<DealStoreOption> StoreOptions { get; } = [];
    public ObservableCollection<DealCardViewModel> Deals { get; } = [];

    [ObservableProperty] private DealSortOption _selectedSortOption;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _progressText = string.Empty;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string _summaryText = string.Empty;

    /// <summary>
    /// Searches again only when the library changed since the last search.
    /// </summary>
    public async Task LoadAsync()
    {
        var snapshot = _shell.Snapshot;
        // A null snapshot never counts as loaded, so with no library the search runs on every call
        // with an empty game list. A call made while a load is running returns at once.
        if (IsLoading || (snapshot is not null && ReferenceEquals(snapshot, _loadedSnapshot))) return;
        IsLoading = true;
        IsEmpty = false;
        Progress = 0;
        ProgressText = L.Get("Deals.StatusSearching");
        try
        {
            var progress = new Progress<PromotionProgress>(update =>
            {
                // A report posted after the search ended is dropped.
                if (!IsLoading) return;
                // Example: 3 of 12 processed gives 25. A total of 0 shows 0 instead of dividing by
                // zero.
                Progress = update.Total == 0 ? 0 : update.Processed * 100d / update.Total;
                ProgressText = string.IsNullOrEmpty(update.Message)
                    ? L.Get("Deals.StatusSearching")
                    : L.Get("Deals.StatusSearching") + " " + update.Message;
            });
            var result = await _promotions.GetPromotionsAsync(snapshot?.Games ?? [], progress);
            var providers = snapshot?.Providers.ToDictionary(provider => provider.Id, StringComparer.Ordinal)
                ?? new Dictionary<string, ProviderInfo>(StringComparer.Ordinal);
            // Verified cards come first, then unverified ones flagged as such. ApplyView sorts
            // with stable LINQ ordering, so on equal keys verified cards stay ahead. Store info is
            // null when the snapshot has no provider with the offer's store id.
            _cards = result.Verified.Select(deal => new DealCardViewModel(deal.Game, deal.Offer, providers.GetValueOrDefault(deal.Offer.StoreId), _shell.OpenGame))
                .Concat(result.Unverified.Select(deal => new DealCardViewModel(deal.Game, deal.Offer, providers.GetValueOrDefault(deal.Offer.StoreId), _shell.OpenGame, isUnverified: true)))
                .ToList();
            // Recorded only on success, so after a failure the next LoadAsync searches again even
            // for the same snapshot.
            _loadedSnapshot = snapshot;
            ProgressText = string.Empty;
        }
        catch (Exception error)
        {
            _cards = [];
            ProgressText = L.Format("Deals.Failed", error.Message);
        }
        finally
        {
            IsLoading = false;
        }

        // Runs after IsLoading is cleared so ApplyView can set IsEmpty. After a failure, both the
        // store list and the view end up empty.
        BuildStoreOptions();
        ApplyView();
    }

    public void ApplySearch(string text)
    {
        _search = text.Trim();
        ApplyView();
    }

    partial void OnSelectedSortOptionChanged(DealSortOption value)
    {
        _uiSettings.DealsSort = value.Key;
        ApplyView();
    }

    /// <summary>
    /// One option per store with a deal; a saved choice of stores ticks those, no choice ticks all.
    /// </summary>
    private void BuildStoreOptions()
    {
        var saved = _uiSettings.DealsStores;
        // Handlers are detached before clearing, so discarded options can no longer write settings
        // or reapply the view.
        foreach (var option in StoreOptions) option.PropertyChanged -= OnStoreOptionChanged;
        StoreOptions.Clear();
        foreach (var store in _cards.GroupBy(card => card.Offer.StoreId, StringComparer.Ordinal).OrderBy(group => group.First().StoreName, StringComparer.CurrentCultureIgnoreCase))
        {
            // Stores are ordered by display name. A null saved list ticks every store, so a store
            // appearing in a later search is shown by default.
            var option = new DealStoreOption(store.Key, store.First().StoreName, saved is null || saved.Contains(store.Key, StringComparer.Ordinal));
            option.PropertyChanged += OnStoreOptionChanged;
            StoreOptions.Add(option);
        }
    }

    private void OnStoreOptionChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(DealStoreOption.IsSelected)) return;
        // Saving null when every store is ticked keeps stores found later visible, instead of
        // freezing the current set.
        _uiSettings.DealsStores = StoreOptions.All(option => option.IsSelected)
            ? null
            : StoreOptions.Where(option => option.IsSelected).Select(option => option.Key).ToArray();
        ApplyView();
    }

    private void ApplyView()
    {
        var stores = StoreOptions.Where(option => option.IsSelected).Select(option => option.Key).ToHashSet(StringComparer.Ordinal);
        IEnumerable<DealCardViewModel> view = _cards.Where(card => stores.Contains(card.Offer.StoreId));
        if (_search.Length > 0) view = view.Where(card => card.Title.Contains(_search, StringComparison.CurrentCultureIgnoreCase));
        // Any unrecognised key sorts by discount, highest first. Under "ending", offers with no
        // end date go last.
        view = SelectedSortOption.Key switch
        {
            "price" => view.OrderBy(card => card.Offer.Price),
            "ending" => view.OrderBy(card => card.Offer.EndsAt ?? DateTimeOffset.MaxValue),
            "title" => view.OrderBy(card => card.Title, StringComparer.CurrentCultureIgnoreCase),
            _ => view.OrderByDescending(card => card.Offer.DiscountPercent)
        };
        Deals.Clear();
        foreach (var card in view) Deals.Add(card);
        // IsEmpty stays false while a search runs, so the empty message does not appear
        // mid-search.
        IsEmpty = !IsLoading && Deals.Count == 0;
        SummaryText = L.Format("Deals.Summary", Deals.Count, _cards.Count);
    }
}
