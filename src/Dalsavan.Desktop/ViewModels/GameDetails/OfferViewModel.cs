/*
 * Turns one store offer of a game into the texts, brush and flags that the offer card binds to,
 * all computed once in the constructor. The card's command asks the resolver for a store link from
 * the game and offer, then passes that link to the external link service.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// One store offer as the page's offer card (GameDetailsView CodeTemplates.BuildOfferCard) shows
/// it. Its action opens the store link that IStoreLinkResolver builds for the offer.
/// </summary>
public sealed class OfferViewModel
{
    private readonly Game _game;
    private readonly IStoreLinkResolver _linkResolver;
    private readonly IExternalLinkService _externalLinks;

    public OfferViewModel(
        Game game,
        StoreOffer offer,
        ProviderInfo? provider,
        IStoreLinkResolver linkResolver,
        IExternalLinkService externalLinks)
    {
        var L = LocalizationService.Instance;
        _game = game;
        _linkResolver = linkResolver;
        _externalLinks = externalLinks;
        Offer = offer;
        // The title prefers the offer's own store name, then the provider's name, then a friendly
        // name made from the store id.
        Title = offer.StoreName ?? provider?.Name ?? ProviderVisuals.FriendlyName(offer.StoreId);
        IconText = ProviderVisuals.ShortName(offer.StoreId, Title);
        IconBrush = DisplayFormat.Brush(provider?.AccentColor, "#7C5CFF");
        // Remaining days are clamped at zero and rounded by the format: an offer ending in 2.6
        // days shows 3, and one already past shows 0.
        Subtitle = offer.EndsAt is { } endsAt
            ? L.Format("Deals.EndsIn", Math.Max(0, (endsAt - DateTimeOffset.UtcNow).TotalDays).ToString("0"))
            : null;
        // A price of zero or less shows the free label instead of an amount.
        PriceText = offer.Price <= 0 ? L.Get("Common.Free") : DisplayFormat.Money(offer.Price, offer.Currency);
        OriginalPriceText = DisplayFormat.Money(offer.OriginalPrice, offer.Currency);
        DiscountText = $"-{offer.DiscountPercent}%";
        // The offer counts as owned when any ownership of the game has the offer's store id,
        // compared ignoring case.
        IsOwned = game.Ownerships.Any(ownership => string.Equals(ownership.ProviderId, offer.StoreId, StringComparison.OrdinalIgnoreCase));
        ActionText = L.Get("Common.OpenOffer");
        // Despite its name, the command only opens the offer's store link.
        AddToCartCommand = new AsyncRelayCommand(OpenAsync);
    }

    public StoreOffer Offer { get; }
    public IBrush IconBrush { get; }
    public string IconText { get; }
    public string Title { get; }
    public string? Subtitle { get; }
    public bool HasSubtitle => Subtitle is not null;
    public bool IsHistoricalLow => Offer.IsHistoricalLow;
    public bool IsOwned { get; }
    public string PriceText { get; }
    public string OriginalPriceText { get; }
    public bool HasDiscount => Offer.IsDiscounted;
    public string DiscountText { get; }
    public string ActionText { get; }
    public IAsyncRelayCommand AddToCartCommand { get; }

    /// <summary>Opens the store link built for this offer; nothing opens when none can be built.</summary>
    public async Task OpenAsync()
    {
        // The resolver receives the whole game as well as the offer.
        var url = await _linkResolver.ResolveAsync(_game, Offer);
        if (!string.IsNullOrWhiteSpace(url))
            await _externalLinks.OpenAsync(url);
    }
}
