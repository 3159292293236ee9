/*
 * Builds the display model for one slide of a featured carousel, either from an existing game card
 * or from a campaign slide. FromGame copies a card as it is. FromCampaign lays the slide's text
 * and art over a matching local card, or, when there is none, builds an event slide with
 * accent-colour gradients and empty metadata. Both factories go through the private constructor.
 * The Show and Has properties keep game metadata and placeholder dashes off event slides.
 */
using System;
using System.Collections.Generic;
using Dalsavan.Application.Featured;
using Dalsavan.Application.Shell;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.ViewModels.Components;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.Library;

public sealed partial class FeaturedSlideViewModel : ObservableObject
{
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>
    /// Every value except Summary is fixed here; Genre is set afterwards by the factories' object
    /// initialisers through its private init accessor.
    /// </summary>
    private FeaturedSlideViewModel(
        bool isGame,
        string title,
        string summary,
        string heroUrl,
        string coverUrl,
        IBrush coverBrush,
        IBrush heroBrush,
        string coverInitials,
        IReadOnlyList<StoreBadgeViewModel> stores,
        string releaseYearLabel,
        string metaLabel,
        string hltbLabel,
        bool isInstalled,
        string primaryCtaLabel,
        int? gameIgdbId,
        IRelayCommand openCommand)
    {
        IsGame = isGame;
        // IsEvent is always the negation of IsGame, so a view can bind to either flag without a
        // converter.
        IsEvent = !isGame;
        GameIgdbId = gameIgdbId;
        Title = title;
        // Assigning through the generated Summary property raises change notification; it is the
        // only display value that can change after construction.
        Summary = summary;
        HeroUrl = heroUrl;
        CoverUrl = coverUrl;
        CoverBrush = coverBrush;
        HeroBrush = heroBrush;
        CoverInitials = coverInitials;
        Stores = stores;
        ReleaseYearLabel = releaseYearLabel;
        MetaLabel = metaLabel;
        HltbLabel = hltbLabel;
        IsInstalled = isInstalled;
        PrimaryCtaLabel = primaryCtaLabel;
        OpenCommand = openCommand;
    }

    /// <summary>
    /// An explicit gameIgdbId wins; otherwise the card's metadata id is used. The slide shares the
    /// card's OpenCommand, so opening it behaves like opening the card.
    /// </summary>
    public static FeaturedSlideViewModel FromGame(GameCardViewModel card, int? gameIgdbId = null) =>
        new(
            isGame: true,
            title: card.Title,
            summary: card.Summary,
            heroUrl: card.HeroUrl,
            coverUrl: card.CoverUrl,
            coverBrush: card.CoverBrush,
            heroBrush: card.HeroBrush,
            coverInitials: card.CoverInitials,
            stores: card.Stores,
            releaseYearLabel: card.ReleaseYearLabel,
            metaLabel: card.MetaLabel,
            hltbLabel: card.HltbLabel,
            isInstalled: card.IsInstalled,
            primaryCtaLabel: L.Get("Library.ViewDetails"),
            gameIgdbId: gameIgdbId ?? card.Game.Metadata.IgdbId,
            openCommand: card.OpenCommand) { Genre = card.Genre };

    public static FeaturedSlideViewModel FromCampaign(
        FeaturedSlide slide,
        GameCardViewModel? localGame,
        IExternalLinkService externalLinks)
    {
        // A blank or whitespace-only CtaUrl counts as absent, so "  " falls back to the local
        // game's command instead of opening an empty link.
        var cta = string.IsNullOrWhiteSpace(slide.CtaUrl) ? null : slide.CtaUrl;

        if (localGame is not null)
        {
            // This label is only used when a URL exists; without one the slide always shows the
            // view-details text.
            var ctaLabel = string.IsNullOrWhiteSpace(slide.CtaLabel)
                ? L.Get("Common.OpenOffer")
                : slide.CtaLabel!;

            // An offer URL takes priority over navigating to the local game.
            var cmd = cta is not null
                ? new AsyncRelayCommand(() => externalLinks.OpenAsync(cta))
                : localGame.OpenCommand;

            // Slide values replace card values only when they are null; an empty string from the
            // slide still overrides. Brushes, stores and metadata labels always come from the
            // card.
            return new FeaturedSlideViewModel(
                isGame: true,
                title: slide.Title ?? localGame.Title,
                summary: slide.Subtitle ?? localGame.Summary,
                heroUrl: slide.BannerUrl ?? localGame.HeroUrl,
                coverUrl: slide.CoverUrl ?? localGame.CoverUrl,
                coverBrush: localGame.CoverBrush,
                heroBrush: localGame.HeroBrush,
                coverInitials: localGame.CoverInitials,
                stores: localGame.Stores,
                releaseYearLabel: localGame.ReleaseYearLabel,
                metaLabel: localGame.MetaLabel,
                hltbLabel: localGame.HltbLabel,
                isInstalled: localGame.IsInstalled,
                primaryCtaLabel: cta is null ? L.Get("Library.ViewDetails") : ctaLabel,
                gameIgdbId: slide.GameIgdbId ?? localGame.Game.Metadata.IgdbId,
                openCommand: cmd) { Genre = localGame.Genre };
        }

        // With no URL, the event slide gets a command that does nothing, so OpenCommand is never
        // null. The cast gives both branches the common IRelayCommand type.
        var eventCmd = cta is not null
            ? new AsyncRelayCommand(() => externalLinks.OpenAsync(cta))
            : (IRelayCommand)new RelayCommand(() => { });

        return new FeaturedSlideViewModel(
            isGame: false,
            title: slide.Title ?? slide.GameTitle ?? string.Empty,
            summary: slide.Subtitle ?? string.Empty,
            heroUrl: slide.BannerUrl ?? slide.CoverUrl,
            coverUrl: slide.CoverUrl ?? slide.BannerUrl,
            coverBrush: DisplayFormat.CoverGradient(slide.AccentColor),
            heroBrush: DisplayFormat.HeroGradient(slide.AccentColor),
            coverInitials: DisplayFormat.Initials(slide.Title ?? slide.GameTitle ?? string.Empty),
            stores: [],
            releaseYearLabel: string.Empty,
            metaLabel: string.Empty,
            hltbLabel: string.Empty,
            isInstalled: false,
            primaryCtaLabel: string.IsNullOrWhiteSpace(slide.CtaLabel)
                ? cta is null ? L.Get("Library.ViewDetails") : L.Get("Common.OpenOffer")
                : slide.CtaLabel!,
            gameIgdbId: null,
            openCommand: eventCmd);
    }

    public bool IsGame { get; }
    public bool IsEvent { get; }
    public int? GameIgdbId { get; }
    public string Title { get; }
    [ObservableProperty]
    private string summary = string.Empty;
    public string HeroUrl { get; }
    public string CoverUrl { get; }
    public IBrush CoverBrush { get; }
    public IBrush HeroBrush { get; }
    public string CoverInitials { get; }
    public IReadOnlyList<StoreBadgeViewModel> Stores { get; }

    public string ReleaseYearLabel { get; }
    public string MetaLabel { get; }
    public string HltbLabel { get; }
    public string? Genre { get; private init; }
    /// <summary>
    /// All four flags are false for event slides. A null Genre is treated as empty, so it is
    /// hidden.
    /// </summary>
    public bool HasGenre => IsGame && HasValue(Genre ?? string.Empty);
    public bool ShowReleaseYear => IsGame && HasValue(ReleaseYearLabel);
    public bool ShowMetaScore => IsGame && HasValue(MetaLabel);
    public bool ShowHltb => IsGame && HasValue(HltbLabel);

    public bool IsInstalled { get; }
    public string PrimaryCtaLabel { get; }
    public IRelayCommand OpenCommand { get; }

    /// <summary>
    /// Rejects blank values and a lone em dash or hyphen placeholder. For example, a MetaLabel of
    /// "—" hides the score.
    /// </summary>
    private static bool HasValue(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && !string.Equals(value, "—", StringComparison.Ordinal)
        && !string.Equals(value, "-", StringComparison.Ordinal);
}
