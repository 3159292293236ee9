/*
 * Turns a game and one store offer into a deal card whose labels, brushes and flags are all worked
 * out once in the constructor, so the view binds only to read-only values. Alongside it are a sort
 * choice and a store filter choice. Both show their label through ToString, and only the store
 * choice raises change notification, for its selection.
 */
using System.Linq;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Domain.Catalog;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.Deals;

public sealed class DealCardViewModel
{
    public DealCardViewModel(Game game, StoreOffer offer, ProviderInfo? provider, Action<Game> openGame, bool isUnverified = false)
    {
        Game = game;
        Offer = offer;
        Title = game.Title;
        Summary = game.Metadata.Summary ?? string.Empty;
        CoverUrl = game.Metadata.CoverUrl;
        CoverBrush = DisplayFormat.CoverGradient(game.AccentColor);
        AccentBrush = DisplayFormat.Brush(game.AccentColor, "#7C5CFF");
        CoverInitials = DisplayFormat.Initials(game.Title);
        // The store name falls back in order: the offer's own name, then the provider's name, then
        // a friendly name derived from the store id.
        StoreName = offer.StoreName ?? provider?.Name ?? ProviderVisuals.FriendlyName(offer.StoreId);
        StoreShortName = ProviderVisuals.ShortName(offer.StoreId, StoreName);
        StoreBrush = DisplayFormat.Brush(provider?.AccentColor, "#7C5CFF");
        PriceLabel = DisplayFormat.Money(offer.Price, offer.Currency);
        // When the offer isn't discounted, the original price label is left empty. The discount
        // label is still built either way.
        OriginalLabel = offer.IsDiscounted ? DisplayFormat.Money(offer.OriginalPrice, offer.Currency) : string.Empty;
        DiscountLabel = $"-{offer.DiscountPercent}%";
        HasDiscount = offer.IsDiscounted;
        // Days left are measured against the current UTC time only once, here, so the label
        // doesn't count down afterward. The value is clamped at zero for offers that have already
        // ended, and the "0" format rounds it, so 2.6 days shows as "3".
        EndsLabel = offer.EndsAt.HasValue
            ? LocalizationService.Instance.Format(
                "Deals.EndsIn",
                Math.Max(0, (offer.EndsAt.Value - DateTimeOffset.UtcNow).TotalDays).ToString("0"))
            : LocalizationService.Instance.Get("Common.ActivePromotion");
        // A game counts as owned when any ownership's provider id matches the offer's store id
        // exactly (ordinal, case-sensitive).
        IsOwned = game.Ownerships.Any(ownership => StringComparer.Ordinal.Equals(ownership.ProviderId, offer.StoreId));
        IsDemo = offer.IsDemo;
        IsHistoricalLow = offer.IsHistoricalLow;
        IsUnverified = isUnverified;
        // Running the command passes this card's Game to the callback supplied by the caller.
        OpenCommand = new RelayCommand(() => openGame(Game));
    }

    public Game Game { get; }
    public StoreOffer Offer { get; }
    public string Title { get; }
    public string Summary { get; }
    public string? CoverUrl { get; }
    public IBrush CoverBrush { get; }
    public IBrush AccentBrush { get; }
    public string CoverInitials { get; }
    public string StoreName { get; }
    public string StoreShortName { get; }
    public IBrush StoreBrush { get; }
    public string PriceLabel { get; }
    public string OriginalLabel { get; }
    public string DiscountLabel { get; }
    public bool HasDiscount { get; }
    public string EndsLabel { get; }
    public bool IsOwned { get; }
    public bool IsDemo { get; }
    public bool IsHistoricalLow { get; }
    public bool IsUnverified { get; }
    public IRelayCommand OpenCommand { get; }
}

public sealed record DealSortOption(string Key, string Label)
{
    /// <summary>
    /// List and combo controls that show items through ToString will display the Label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class DealStoreOption : ObservableObject
{
    /// <summary>
    /// The generated property raises change notification, so toggling selection updates any bound
    /// views.
    /// </summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public DealStoreOption(string key, string label, bool isSelected)
    {
        Key = key;
        Label = label;
        IsSelected = isSelected;
    }

    public string Key { get; }
    public string Label { get; }

    public override string ToString() => Label;
}
