/*
 * Holds the display state for one wishlist card, plus a record used for ignored entries. The
 * constructor fills fixed labels from the catalog game when there is one, or from the wishlist
 * item otherwise, then calls ApplyItem and ApplyOffer. ApplyItem and ApplyOffer both finish in
 * UpdateTargetLabels, so the target status follows the current item and best offer together.
 * ApplyOfflinePrice and ApplyStoreStatus overwrite the price labels for offline, coming-soon or
 * free cases, and a later ApplyOffer call replaces that text again. The commands pass the card or
 * its game to callbacks that the owner supplies.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Steam;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Wishlist;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;

namespace Dalsavan.Desktop.ViewModels.Wishlist;

public sealed class WishlistCardViewModel : ObservableObject
{
    private readonly IReadOnlyDictionary<string, ProviderInfo> _providers;
    private readonly Action<WishlistCardViewModel> _remove;
    private readonly Action<WishlistCardViewModel> _saveTarget;
    private readonly Action<Game> _openGame;
    private StoreOffer? _bestOffer;
    /// <summary>
    /// The constructor's ApplyOffer call overwrites both loading texts, even when the game is null.
    /// </summary>
    private string _priceLabel = L.Get("Wishlist.PriceLoading");
    private string _storeLabel = L.Get("Wishlist.StoreLoading");
    private IBrush _storeBrush = DisplayFormat.Brush("#7C5CFF", "#7C5CFF");
    private string _discountLabel = string.Empty;
    private bool _isComingSoon;
    private bool _isEarlyAccess;
    private string _targetLabel = L.Get("Wishlist.NoTarget");
    private string _targetStatusLabel = string.Empty;
    private bool _isTargetReached;
    private bool _isPriceLoading;
    private string _targetPriceText = string.Empty;
    private static LocalizationService L => LocalizationService.Instance;

    public WishlistCardViewModel(
        WishlistItem item,
        Game? game,
        IReadOnlyDictionary<string, ProviderInfo> providers,
        Action<WishlistCardViewModel> remove,
        Action<WishlistCardViewModel> saveTarget,
        Action<Game> openGame)
    {
        _providers = providers;
        _remove = remove;
        _saveTarget = saveTarget;
        _openGame = openGame;
        Game = game;
        // When a game is present, its title and cover take precedence over the values stored on
        // the wishlist item.
        Title = game?.Title ?? item.Title;
        CoverUrl = game?.Metadata.CoverUrl ?? item.CoverUrl;
        CoverBrush = DisplayFormat.CoverGradient(game?.AccentColor);
        AccentBrush = DisplayFormat.Brush(game?.AccentColor, "#7C5CFF");
        CoverInitials = DisplayFormat.Initials(Title);
        AddedLabel = LocalizationService.Instance.Format(
            "Wishlist.AddedOn",
            item.AddedAt.ToLocalTime().ToString("d", LocalizationService.Instance.Culture));
        IsOwned = game?.IsOwned == true;
        // Early access is matched case-insensitively in the status text. ApplyStoreStatus can
        // later switch it on but never off.
        IsEarlyAccess = game?.Metadata.GameStatus?.Contains("early access", StringComparison.OrdinalIgnoreCase) ?? false;
        // ApplyItem must run first because UpdateTargetLabels reads Item. Its first pass shows a
        // waiting status, and ApplyOffer then recomputes it with the offer.
        ApplyItem(item);
        ApplyOffer(game?.BestOffer);
        RemoveCommand = new RelayCommand(() => _remove(this));
        SaveTargetCommand = new RelayCommand(() => _saveTarget(this));
        // Opening does nothing when no catalog game was matched, because the callback needs a
        // non-null Game.
        OpenCommand = new RelayCommand(() =>
        {
            if (Game is not null)
                _openGame(Game);
        });
    }

    public WishlistItem Item { get; private set; }
    public Game? Game { get; }
    public StoreOffer? BestOffer => _bestOffer;
    public bool IsDiscounted => _bestOffer?.IsDiscounted == true;
    public string Title { get; }
    public string? CoverUrl { get; }
    public IBrush CoverBrush { get; }
    public IBrush AccentBrush { get; }
    public string CoverInitials { get; }
    public string AddedLabel { get; }
    public bool IsOwned { get; }

    public string PriceLabel
    {
        get => _priceLabel;
        private set => SetProperty(ref _priceLabel, value);
    }

    public string StoreLabel
    {
        get => _storeLabel;
        private set => SetProperty(ref _storeLabel, value);
    }

    public IBrush StoreBrush
    {
        get => _storeBrush;
        private set => SetProperty(ref _storeBrush, value);
    }

    public string DiscountLabel
    {
        get => _discountLabel;
        private set => SetProperty(ref _discountLabel, value);
    }

    public string TargetLabel
    {
        get => _targetLabel;
        private set => SetProperty(ref _targetLabel, value);
    }

    public string TargetStatusLabel
    {
        get => _targetStatusLabel;
        private set
        {
            // HasTargetStatus is derived from this label, so its change is raised only when the
            // label value actually changes.
            if (SetProperty(ref _targetStatusLabel, value))
                OnPropertyChanged(nameof(HasTargetStatus));
        }
    }

    public bool HasTargetStatus => !string.IsNullOrWhiteSpace(TargetStatusLabel);

    public bool IsTargetReached
    {
        get => _isTargetReached;
        private set => SetProperty(ref _isTargetReached, value);
    }

    public bool IsComingSoon
    {
        get => _isComingSoon;
        private set => SetProperty(ref _isComingSoon, value);
    }

    public bool IsEarlyAccess
    {
        get => _isEarlyAccess;
        private set => SetProperty(ref _isEarlyAccess, value);
    }

    public bool IsPriceLoading
    {
        get => _isPriceLoading;
        set => SetProperty(ref _isPriceLoading, value);
    }

    /// <summary>
    /// ApplyItem formats the target with two decimals in the current culture, e.g. 19.9 becomes
    /// "19.90", or "19,90" where the comma is the decimal separator.
    /// </summary>
    public string TargetPriceText
    {
        get => _targetPriceText;
        set => SetProperty(ref _targetPriceText, value);
    }

    public IRelayCommand RemoveCommand { get; }
    public IRelayCommand SaveTargetCommand { get; }
    public IRelayCommand OpenCommand { get; }

    public void ApplyItem(WishlistItem item)
    {
        Item = item;
        TargetPriceText = item.TargetPrice?.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;
        UpdateTargetLabels();
    }

    public void ApplyOffer(StoreOffer? offer)
    {
        // BestOffer and IsDiscounted are computed from this field rather than stored through
        // SetProperty, so their changes are raised by hand.
        _bestOffer = offer;
        OnPropertyChanged(nameof(BestOffer));
        OnPropertyChanged(nameof(IsDiscounted));
        if (offer is null)
        {
            PriceLabel = L.Get("Common.NoOffers");
            StoreLabel = L.Get("Wishlist.NoStorePrice");
            StoreBrush = DisplayFormat.Brush("#7C5CFF", "#7C5CFF");
            DiscountLabel = string.Empty;
        }
        else
        {
            PriceLabel = DisplayFormat.Money(offer.Price, offer.Currency);
            var provider = _providers.GetValueOrDefault(offer.StoreId);
            // The store name comes from the offer's own name first, then the provider registry
            // entry, then a friendly name built from the store id.
            StoreLabel = offer.StoreName ?? provider?.Name ?? ProviderVisuals.FriendlyName(offer.StoreId);
            StoreBrush = DisplayFormat.Brush(provider?.AccentColor, "#7C5CFF");
            // A DiscountPercent of 35 shows as "-35%".
            DiscountLabel = offer.IsDiscounted ? $"-{offer.DiscountPercent}%" : L.Get("Common.FullPrice");
        }

        // Target status depends on the offer's price and currency, so it is recomputed after every
        // offer change.
        UpdateTargetLabels();
    }

    public void ApplyOfflinePrice(StoreOffer? offer)
    {
        ApplyOffer(offer);
        // Only the no-offer case changes: the labels say offline instead of no offers. The store
        // brush and target status keep what ApplyOffer set.
        if (offer is null)
        {
            PriceLabel = L.Get("Common.Offline");
            StoreLabel = L.Get("Wishlist.PricesNotUpdated");
            DiscountLabel = string.Empty;
        }
    }

    public void ApplyStoreStatus(SteamStoreMetadata? metadata)
    {
        if (metadata is null)
            return;
        // The OR keeps an early-access flag already set from the catalog status, even when the
        // metadata says otherwise.
        IsEarlyAccess = metadata.IsEarlyAccess || IsEarlyAccess;
        if (metadata.IsComingSoon)
        {
            // Coming soon overrides the price labels and returns before the free check.
            // IsComingSoon is never reset to false in this method.
            IsComingSoon = true;
            PriceLabel = "--";
            StoreLabel = L.Get("Common.ComingSoon");
            DiscountLabel = string.Empty;
            return;
        }

        // Free labels apply only when there is no offer, so a real store price is not replaced.
        if (_bestOffer is null && metadata.IsFree)
        {
            PriceLabel = L.Get("Common.Free");
            StoreLabel = L.Get("Common.FreeSteam");
            DiscountLabel = string.Empty;
        }
    }

    /// <summary>
    /// The error stays until the next ApplyItem or ApplyOffer call reruns UpdateTargetLabels and
    /// replaces it.
    /// </summary>
    public void SetTargetError(string message) => TargetStatusLabel = message;

    /// <summary>
    /// Checks run in order: no target, no offer, currency mismatch, price reached, then the
    /// remaining amount. Each case also sets IsTargetReached.
    /// </summary>
    private void UpdateTargetLabels()
    {
        if (Item.TargetPrice is not decimal target)
        {
            TargetLabel = L.Get("Wishlist.NoTarget");
            TargetStatusLabel = string.Empty;
            IsTargetReached = false;
            return;
        }

        TargetLabel = L.Get("Common.Target") + ": " + DisplayFormat.Money(target, Item.TargetCurrency);
        if (_bestOffer is null)
        {
            TargetStatusLabel = L.Get("Wishlist.WaitingPrice");
            IsTargetReached = false;
            return;
        }

        // Prices in different currencies are never compared against the target, and the mismatch
        // is shown instead.
        if (!string.Equals(_bestOffer.Currency, Item.TargetCurrency, StringComparison.OrdinalIgnoreCase))
        {
            TargetStatusLabel = L.Format("Wishlist.CurrencyMismatch", _bestOffer.Currency, Item.TargetCurrency);
            IsTargetReached = false;
            return;
        }

        // A price equal to the target counts as reached.
        if (_bestOffer.Price <= target)
        {
            TargetStatusLabel = L.Get("Common.TargetReached");
            IsTargetReached = true;
            return;
        }

        // A price of 24.99 with a target of 19.99 leaves 5.00 shown as remaining.
        var missing = _bestOffer.Price - target;
        TargetStatusLabel = L.Format("Wishlist.Remaining", DisplayFormat.Money(missing, Item.TargetCurrency));
        IsTargetReached = false;
    }
}

/// <summary>
/// Display row for an ignored wishlist entry. The creator supplies the async restore command.
/// </summary>
public sealed record IgnoredWishlistItemViewModel(
    string GameId,
    string Title,
    string DetailLabel,
    IAsyncRelayCommand RestoreCommand);
