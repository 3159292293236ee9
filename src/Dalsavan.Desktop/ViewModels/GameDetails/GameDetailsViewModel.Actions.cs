/*
 * Holds the game page's behaviour on top of state declared elsewhere in the partial class.
 * LoadAsync runs LoadCoreAsync once: it reattaches to a running download, then runs enrichment,
 * offers, price history, wishlist and notes concurrently. Enrichment layers several metadata
 * sources into the overlay and refreshes every display property with one unnamed notification.
 * Install runs as a download-center item with two stop paths: pause keeps partial data, cancel
 * discards it. TrackAsync follows whichever item is current and updates the page's copy of the
 * game when that item completes.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.Downloads;
using Dalsavan.Domain.Catalog;
using Dalsavan.Domain.Wishlist;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// The game page's work: enrichment on opening, offers and price history, wishlist, install,
/// uninstall, play and notes.
/// </summary>
public partial class GameDetailsViewModel : IPageViewModel
{
    /// <summary>
    /// The single load task, kept so that repeated LoadAsync calls share one run.
    /// </summary>
    private Task? _loading;
    /// <summary>
    /// Set when the backend is unreachable, so UpdateOfferState shows the offline message instead
    /// of "no offers".
    /// </summary>
    private bool _offersOffline;
    /// <summary>
    /// Install path from the last successful install run on this page. It stays null for a download
    /// resumed elsewhere, in which case SetInstalled keeps the ownership's previous path.
    /// </summary>
    private string? _installedPath;

    // ── Display (refreshed together after enrichment) ────────
    public string? CoverUrl { get; private set; }
    public string? HeroUrl { get; private set; }
    public IBrush CoverBrush { get; }
    public IBrush HeroBrush { get; }
    public string CoverInitials { get; }
    public bool HasCritic { get; private set; }
    public string CriticScore { get; private set; } = "—";
    public string CriticQualifier { get; private set; } = string.Empty;
    public string CriticSource { get; private set; } = string.Empty;
    public string CriticShortLabel { get; private set; } = string.Empty;
    public string CriticUrl { get; private set; } = string.Empty;
    public string MetadataSourceLabel { get; private set; } = string.Empty;
    public bool IsIgdbEnriched { get; private set; }
    public string HltbMainLabel { get; private set; } = string.Empty;
    public string HltbExtraLabel { get; private set; } = string.Empty;
    public string HltbCompletionistLabel { get; private set; } = string.Empty;
    public string HltbUrl { get; private set; } = string.Empty;
    public string? SummaryLanguage { get; private set; }
    public string? SummarySource { get; private set; }
    public string? GameStatusLabel { get; private set; }
    public string? GameTypeLabel { get; private set; }
    public IReadOnlyList<ChipViewModel> PlayerPerspectives { get; private set; } = [];
    public IReadOnlyList<ChipViewModel> MultiplayerModes { get; private set; } = [];
    public IReadOnlyList<RelatedGameViewModel> AdditionalContent { get; private set; } = [];
    public IReadOnlyList<RelatedGameViewModel> SimilarGames { get; private set; } = [];
    public RelatedGameViewModel? ParentGame { get; private set; }

    // ── State ────────────────────────────────────────────────
    public string BackLabel { get; }
    public string OwnershipCountLabel { get; }
    public bool IsCatalogOnly { get; }
    [ObservableProperty] private IReadOnlyList<OwnershipViewModel> _ownerships = [];
    [ObservableProperty] private IReadOnlyList<OfferViewModel> _offers = [];
    [ObservableProperty] private OfferViewModel? _bestOffer;
    [ObservableProperty] private bool _hasOffers;
    [ObservableProperty] private bool _hasOfferStatus;
    [ObservableProperty] private bool _hasPriceHistory;
    [ObservableProperty] private string? _wishlistStatus;
    [ObservableProperty] private bool _isInstalled;
    /// <summary>
    /// Changing CanInstall makes InstallCommand query its CanExecute again, since that command's
    /// CanExecute is this property.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallCommand))] private bool _canInstall;
    [ObservableProperty] private bool _canUninstall;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelInstallCommand))] private DownloadItemViewModel? _activeInstall;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConfirmUninstallCommand))] private bool _isUninstallConfirmationVisible;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WishlistButtonText))] private bool _isInWishlist;

    public string WishlistButtonText => L.Get(IsInWishlist ? "Game.RemoveFromWishlist" : "Game.AddToWishlist");

    /// <summary>The install button names the store the game installs from.</summary>
    public string InstallButtonText => InstallOwnership is { } ownership
        && !string.Equals(ownership.ProviderId, StoreIds.Epic, StringComparison.OrdinalIgnoreCase)
        ? L.Format("Game.InstallVia", _providers[ownership.ProviderId].Name)
        : EpicInstallButtonText;

    public IRelayCommand BackCommand { get; }
    public IAsyncRelayCommand OpenCriticCommand { get; }
    public IAsyncRelayCommand OpenIgdbCommand { get; }
    public IAsyncRelayCommand OpenHltbCommand { get; }
    public IRelayCommand RequestUninstallCommand { get; }
    public IAsyncRelayCommand ConfirmUninstallCommand { get; }
    public IRelayCommand CancelUninstallCommand { get; }
    public IAsyncRelayCommand UseHistoryTargetCommand { get; }
    public IAsyncRelayCommand AssociateLocalLaunchCommand { get; }
    public IRelayCommand ToggleNotesExpandedCommand { get; }
    public IRelayCommand OpenNoteEditorCommand { get; }
    public IRelayCommand CancelNoteEditorCommand { get; }
    public IAsyncRelayCommand SaveNoteCommand { get; }
    public IAsyncRelayCommand<GameNoteViewModel> DeleteNoteCommand { get; }

    /// <summary>
    /// Wishlist entries and notes are both keyed by the game's id.
    /// </summary>
    private string GameKey => _game.Id;

    /// <summary>
    /// The first ownership whose provider is registered and can install. Ownerships of providers
    /// missing from _providers are skipped instead of throwing.
    /// </summary>
    private GameOwnership? InstallOwnership =>
        _game.Ownerships.FirstOrDefault(ownership => _providers.GetValueOrDefault(ownership.ProviderId)?.CanInstall == true);

    /// <summary>
    /// The first Steam ownership whose store game id parses as an integer. Non-numeric ids are
    /// skipped, and no such ownership gives null.
    /// </summary>
    private int? SteamAppId => _game.Ownerships
        .Where(ownership => string.Equals(ownership.ProviderId, StoreIds.Steam, StringComparison.OrdinalIgnoreCase))
        .Select(ownership => int.TryParse(ownership.ProviderGameId, out var id) ? id : (int?)null)
        .FirstOrDefault(id => id is not null);

    /// <summary>
    /// Runs once per page: picks up a download of this game already under way, then enriches the
    /// game and loads offers, price history, the wishlist state and the notes side by side.
    /// </summary>
    public Task LoadAsync() => _loading ??= LoadCoreAsync();

    private async Task LoadCoreAsync()
    {
        // A download of this game that is already active or paused is picked up so the page shows
        // its state. Tracking is not awaited because it lasts until the item ends.
        var running = _downloadCenter.Items.FirstOrDefault(item =>
            (item.IsActive || item.IsPaused) && string.Equals(item.Game.Id, _game.Id, StringComparison.Ordinal));
        if (running is not null)
            _ = TrackAsync(running);

        // These run concurrently. The four loaders catch their own failures and enrichment wraps
        // each fetch in TryGet, so one source being down does not stop the others.
        await Task.WhenAll(
            EnrichAsync(),
            LoadOffersAsync(),
            LoadPriceHistoryAsync(),
            LoadWishlistStateAsync(),
            LoadNotesAsync());
    }

    // ── Enrichment ───────────────────────────────────────────
    private async Task EnrichAsync()
    {
        // The release year narrows the IGDB and HLTB lookups. All four fetches start before any is
        // awaited.
        var year = _game.Metadata.ReleaseYear;
        var igdb = TryGet(() => _igdbMetadata.GetAsync(_game.Title, year));
        var hltb = TryGet(() => _hltbMetadata.GetAsync(_game.Title, year));
        var media = TryGet(() => _steamMedia.GetAsync(_game));
        var description = TryGet(() => _localizedDescriptions.GetAsync(_game, "pt-BR"));
        // After WhenAll, reading Result below does not block. A source that failed reads as null
        // through TryGet.
        await Task.WhenAll(igdb, hltb, media, description);

        // Applied in this order so the localized description wins over the IGDB summary. The
        // supplements carry no metadata source of their own, so the game's source stays.
        if (igdb.Result is { } metadata)
            _metadataOverlay.Apply(_game.Id, metadata);
        if (hltb.Result is { } times)
            _metadataOverlay.Apply(_game.Id, new GameMetadata
            {
                Title = _game.Title,
                HltbMainHours = times.MainHours,
                HltbExtraHours = times.ExtraHours,
                HltbCompletionistHours = times.CompletionistHours,
                HltbUrl = times.Url,
                MetadataSource = string.Empty
            });
        if (media.Result is { } steam)
            _metadataOverlay.Apply(_game.Id, new GameMetadata
            {
                Title = _game.Title,
                Screenshots = steam.Screenshots,
                Videos = steam.Videos,
                MetadataSource = string.Empty
            });
        // A description in another language (the store's fallback) only fills a missing summary.
        if (description.Result is { Text: { Length: > 0 } text } localized
            && (NormalizeLanguage(localized.Language) == "pt-BR"
                || string.IsNullOrWhiteSpace(_metadataOverlay.Resolve(_game).Metadata.Summary)))
            _metadataOverlay.Apply(_game.Id, new GameMetadata
            {
                Title = _game.Title,
                Summary = text,
                SummaryLanguage = localized.Language,
                SummarySource = localized.Source,
                MetadataSource = string.Empty
            });

        ApplyMetadata(_game);
        // Most display fields are plain properties; one notification with no name refreshes them all.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Any exception, cancellation included, becomes null. The class? constraint lets null mean "no
    /// data" for these reference-typed results.
    /// </summary>
    private static async Task<T?> TryGet<T>(Func<Task<T>> load) where T : class?
    {
        try
        {
            return await load();
        }
        catch
        {
            // A source that fails leaves its part of the page as it was.
            return null;
        }
    }

    /// <summary>
    /// Example: "pt_BR" becomes "pt-br" and then "pt-BR", and "Portuguese" or "por" also give
    /// "pt-BR". English forms give "en". Any other value comes back trimmed with its original case,
    /// and blank input gives null.
    /// </summary>
    private static string? NormalizeLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return null;
        var code = language.Trim().Replace('_', '-').ToLowerInvariant();
        if (code is "pt" or "por" or "portuguese" or "brazilian" || code.StartsWith("pt-", StringComparison.Ordinal))
            return "pt-BR";
        if (code is "en" or "eng" or "english" || code.StartsWith("en-", StringComparison.Ordinal))
            return "en";
        return language.Trim();
    }

    /// <summary>
    /// An empty genre list shows the localized "not informed" text instead of an empty string.
    /// </summary>
    private static string FormatGenres(IReadOnlyList<string> genres) =>
        genres.Count == 0 ? L.Get("Game.NotInformed") : string.Join(", ", genres);

    /// <summary>
    /// Upper-case name of the source behind the critic score: the stored one, else IGDB for IGDB
    /// metadata, else Metacritic.
    /// </summary>
    private static string ResolveCriticSource(GameMetadata metadata)
    {
        // Example: a score with CriticSource " press " yields "PRESS". A score with no source on
        // IGDB metadata yields "IGDB". Without a score the result is "METACRITIC" whatever else is
        // set.
        if (metadata.CriticScore is not null && !string.IsNullOrWhiteSpace(metadata.CriticSource))
            return metadata.CriticSource.Trim().ToUpperInvariant();
        if (metadata.CriticScore is not null && string.Equals(metadata.MetadataSource, "IGDB", StringComparison.OrdinalIgnoreCase))
            return "IGDB";
        return "METACRITIC";
    }

    /// <summary>
    /// Copies the detail fields into page properties. Chip lists drop blanks and case-insensitive
    /// duplicates, and multiplayer modes are flattened into labels first. Related content from DLC,
    /// expansion, standalone and additional lists is merged and de-duplicated by title,
    /// case-insensitively, keeping the first. A DLC therefore wins over an expansion of the same
    /// name. The merged list is then passed to RelatedGameInfoOrder.ForDisplay.
    /// </summary>
    private void ApplyRichMetadata(GameMetadata metadata)
    {
        GameStatusLabel = metadata.GameStatus;
        GameTypeLabel = metadata.GameType;
        Storyline = metadata.Storyline;
        HasStoryline = !string.IsNullOrWhiteSpace(metadata.Storyline);
        Themes = Chips(metadata.Themes);
        GameModes = Chips(metadata.GameModes);
        PlayerPerspectives = Chips(metadata.PlayerPerspectives);
        MultiplayerModes = Chips(metadata.MultiplayerModes.SelectMany(MultiplayerLabels));
        // Entries without a URL are dropped. The official site gets a localized label; any other
        // type is title-cased with the invariant culture, so "wiki" becomes "Wiki".
        Websites = metadata.Websites
            .Where(site => !string.IsNullOrWhiteSpace(site.Url))
            .Select(site => new WebsiteLinkViewModel
            {
                Label = string.Equals(site.Type, "official", StringComparison.OrdinalIgnoreCase)
                    ? L.Get("Game.OfficialSite")
                    : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(site.Type),
                OpenCommand = new AsyncRelayCommand(() => _externalLinks.OpenAsync(site.Url))
            })
            .ToArray();
        Languages = metadata.Languages
            .Select(language => new LanguageSupportViewModel
            {
                Language = language.Language,
                Supports = string.Join(", ", language.SupportTypes)
            })
            .ToArray();
        AgeRatings = metadata.AgeRatings
            .Select(rating => new AgeRatingViewModel
            {
                Organization = rating.Organization,
                Rating = rating.Rating,
                CoverUrl = string.IsNullOrWhiteSpace(rating.CoverUrl) ? null : rating.CoverUrl
            })
            .ToArray();
        Videos = metadata.Videos.Select(video => new GameVideoViewModel(video)).ToArray();
        AdditionalContent = RelatedGameInfoOrder
            .ForDisplay(metadata.Dlcs
                .Concat(metadata.Expansions)
                .Concat(metadata.StandaloneExpansions)
                .Concat(metadata.AdditionalContent)
                .DistinctBy(related => related.Title, StringComparer.OrdinalIgnoreCase))
            .Select(Related)
            .ToArray();
        SimilarGames = metadata.SimilarGames.Select(Related).ToArray();
        ParentGame = metadata.ParentGame is null ? null : Related(metadata.ParentGame);
    }

    /// <summary>
    /// Blank labels are dropped, and labels differing only in case collapse to the first one seen.
    /// </summary>
    private static IReadOnlyList<ChipViewModel> Chips(IEnumerable<string> labels) =>
        labels.Where(label => !string.IsNullOrWhiteSpace(label))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(label => new ChipViewModel(label))
            .ToArray();

    /// <summary>
    /// One mode can yield several labels. The two split-screen flags give a single label, and the
    /// online player count appears only above 1. Labels repeated across modes are merged later by
    /// Chips.
    /// </summary>
    private static IEnumerable<string> MultiplayerLabels(GameMultiplayerModeInfo mode)
    {
        if (mode.CampaignCoop) yield return L.Get("Game.MpCampaignCoop");
        if (mode.OnlineCoop) yield return L.Get("Game.MpOnlineCoop");
        if (mode.OfflineCoop) yield return L.Get("Game.MpOfflineCoop");
        if (mode.LanCoop) yield return L.Get("Game.MpLanCoop");
        if (mode.SplitScreen || mode.SplitScreenOnline) yield return L.Get("Game.MpSplitScreen");
        if (mode.DropIn) yield return L.Get("Game.MpDropIn");
        if (mode.OnlineMax is > 1) yield return L.Format("Game.MpOnlineMax", mode.OnlineMax);
    }

    /// <summary>
    /// Joins the chip labels with a bullet separator for one-line display.
    /// </summary>
    public static string JoinChipLabels(IReadOnlyList<ChipViewModel> chips) =>
        string.Join(" • ", chips.Select(chip => chip.Label));

    /// <summary>
    /// A related game opens the library's own entry when the player has it, else a catalog page
    /// built from what IGDB told about it (enriched again when that page opens).
    /// </summary>
    private RelatedGameViewModel Related(RelatedGameInfo info)
    {
        // An exact id match wins; otherwise the first library game with the same match key is
        // used.
        if (!_libraryGames.TryGetValue(GameIdentity.CreateId(info.Title), out var owned))
            owned = _libraryGames.Values.FirstOrDefault(game => game.MatchKey == GameIdentity.CreateKey(info.Title));
        // Any owned add-on with the same add-on key marks the item both owned and installed in the
        // view model below.
        var addonKey = GameIdentity.CreateAddonKey(info.Title);
        var addonInstalled = _ownedAddons.Values.Any(addon => GameIdentity.CreateAddonKey(addon.Title) == addonKey);
        // When the game is not in the library, a catalog-only Game carries the related game's IGDB
        // data, so it can be enriched when opened.
        var target = owned ?? new Game
        {
            Id = GameIdentity.CreateId(info.Title),
            Title = info.Title,
            MatchKey = GameIdentity.CreateKey(info.Title),
            Metadata = new GameMetadata
            {
                Title = info.Title,
                CoverUrl = info.CoverUrl,
                ReleaseDate = info.ReleaseDate,
                ReleaseYear = info.ReleaseYear,
                GameType = info.GameType,
                IgdbId = info.IgdbId,
                MetadataSource = "IGDB"
            }
        };
        return new RelatedGameViewModel(
            info.Title,
            info.CoverUrl,
            info.ReleaseYear?.ToString(CultureInfo.InvariantCulture),
            info.GameType,
            owned is not null || addonInstalled,
            owned?.IsInstalled == true || addonInstalled,
            new RelayCommand(() => _openGame(target)));
    }

    private void ToggleStoryline() => IsStorylineExpanded = !IsStorylineExpanded;

    /// <summary>
    /// StorylineToggleLabel depends on the expanded flag, so it is announced again when the flag
    /// changes. The two handlers below do the same for the install status and transfer flags.
    /// </summary>
    partial void OnIsStorylineExpandedChanged(bool value) => OnPropertyChanged(nameof(StorylineToggleLabel));

    partial void OnInstallPanelLabelChanged(string? value) => OnPropertyChanged(nameof(HasInstallStatus));

    partial void OnInstallTransferLabelChanged(string? value) => OnPropertyChanged(nameof(HasInstallTransfer));

    private Task OpenCriticAsync() => _externalLinks.OpenAsync(CriticUrl);

    /// <summary>
    /// The title is URL-escaped before it is appended to the IGDB search query.
    /// </summary>
    private Task OpenIgdbAsync() => _externalLinks.OpenAsync("https://www.igdb.com/search?q=" + Uri.EscapeDataString(_game.Title));

    private Task OpenHltbAsync() => _externalLinks.OpenAsync(HltbUrl);

    // ── Offers and price history ─────────────────────────────
    private async Task LoadOffersAsync()
    {
        try
        {
            // Offers are wrapped cheapest first. The link resolver is fetched from the service
            // provider on each load.
            var offers = await _gamePriceService.GetOffersAsync(_game);
            var linkResolver = _services.GetRequiredService<IStoreLinkResolver>();
            Offers = offers
                .OrderBy(offer => offer.Price)
                .Select(offer => new OfferViewModel(_game, offer, _providers.GetValueOrDefault(offer.StoreId), linkResolver, _externalLinks))
                .ToArray();
            // Free entries never count as the best offer, as in Game.BestOffer.
            BestOffer = Offers.Where(offer => offer.Offer.Price > 0).MinBy(offer => offer.Offer.Price);
            // Lists each distinct non-null offer source once, comma-separated.
            OfferSource = string.Join(", ", offers.Select(offer => offer.Source).OfType<string>().Distinct());
        }
        catch (BackendUnavailableException)
        {
            // Remembered so the status says the backend is offline rather than that there are no
            // offers.
            _offersOffline = true;
        }
        catch
        {
            // Any other failure leaves the offer list empty, shown as "no offers".
        }
        finally
        {
            // Runs on every outcome, so the loading state always ends and the status is
            // recomputed.
            IsOffersLoading = false;
            UpdateOfferState();
        }
    }

    private void UpdateOfferState()
    {
        // Status order: loading, then offline, then no offers. An empty message hides the status
        // line through HasOfferStatus.
        HasOffers = !IsOffersLoading && Offers.Count > 0;
        OfferStatusMessage = IsOffersLoading
            ? L.Get("Deals.StatusSearching")
            : _offersOffline
                ? L.Get("Game.OffersOffline")
                : Offers.Count == 0 ? L.Get("Common.NoOffers") : string.Empty;
        HasOfferStatus = OfferStatusMessage.Length > 0;
        // With no best offer, because there are none or only free ones, the lowest price shows the
        // no-offer text and the regional price a dash.
        LowestPriceDisplay = BestOffer?.PriceText ?? L.Get("Common.NoOfferAvailable");
        LowestPriceTitle = BestOffer?.Title ?? string.Empty;
        LowestPriceAction = BestOffer?.ActionText ?? string.Empty;
        RegionalPriceDisplay = BestOffer?.PriceText ?? "—";
    }

    private async Task LoadPriceHistoryAsync()
    {
        try
        {
            var history = await _priceHistoryService.GetAsync(_game);
            _priceHistory = history;
            // A missing low shows a dash. The shop name is added to the title only when one is
            // present.
            HistoricalLowDisplay = history.HistoricalLow is { } low ? DisplayFormat.Money(low, history.Currency) : "—";
            if (!string.IsNullOrWhiteSpace(history.HistoricalLowShop))
                HistoricalLowTitle = $"{L.Get("Common.LowestRecorded")} • {history.HistoricalLowShop}";
            YearLowDisplay = history.YearLow is { } yearLow ? DisplayFormat.Money(yearLow, history.Currency) : "—";
            // Points are listed newest first, each timestamp shown as a local short date in the UI
            // culture.
            PriceHistoryPoints = history.Points
                .OrderByDescending(point => point.Timestamp)
                .Select(point => new PriceHistoryPointViewModel(
                    point.Timestamp.ToLocalTime().ToString("d", L.Culture),
                    DisplayFormat.Money(point.Price, point.Currency),
                    point.ShopName))
                .ToArray();
            HasPriceHistory = PriceHistoryPoints.Count > 0;
        }
        catch
        {
            // A failed load clears the cached history, so the target command sees no historical
            // low.
            _priceHistory = null;
        }

        // Evaluated after success or failure, and the command is told to query CanExecute again so
        // its button follows.
        HasHistoryTarget = _priceHistory?.HistoricalLow is not null;
        UseHistoryTargetCommand.NotifyCanExecuteChanged();
    }

    // ── Wishlist ─────────────────────────────────────────────
    private async Task LoadWishlistStateAsync()
    {
        try
        {
            // A failed lookup leaves IsInWishlist as it was.
            IsInWishlist = await _wishlistRepository.ContainsAsync(GameKey);
        }
        catch
        {
        }
    }

    [RelayCommand]
    private async Task ToggleWishlistAsync()
    {
        // Removal goes to the local repository, then to the backend sync. If either throws, the
        // flags stay set and _wishlistChanged is not raised.
        if (IsInWishlist)
        {
            await _wishlistRepository.RemoveAsync(GameKey);
            await _services.GetRequiredService<WishlistBackendSyncService>().DeleteAsync(GameKey);
            IsInWishlist = false;
            WishlistStatus = null;
        }
        else
        {
            // Adding with no target keeps any target and currency already stored for the game.
            await SaveWishlistItemAsync(null, null);
        }

        // Raised after either branch completes successfully.
        _wishlistChanged();
    }

    /// <summary>The historical low becomes the game's wishlist target (adding the game if needed).</summary>
    private async Task UseHistoryTargetAsync()
    {
        // Does nothing without a recorded historical low. Otherwise the low and its currency
        // become the target, and the status shows it formatted.
        if (_priceHistory?.HistoricalLow is not { } low)
            return;
        await SaveWishlistItemAsync(low, _priceHistory.Currency);
        WishlistStatus = L.Format("Game.TargetSet", DisplayFormat.Money(low, _priceHistory.Currency));
        _wishlistChanged();
    }

    private async Task SaveWishlistItemAsync(decimal? target, string? currency)
    {
        // The whole wishlist is read to find an existing entry, so fields this page does not edit
        // survive the save. Example: re-saving a game targeted at 50 BRL with no new target keeps
        // 50 BRL and its added time. A new entry defaults to BRL.
        var existing = (await _wishlistRepository.GetAllAsync())
            .FirstOrDefault(item => string.Equals(item.GameId, GameKey, StringComparison.Ordinal));
        var item = new WishlistItem
        {
            GameId = GameKey,
            Title = _game.Title,
            TargetPrice = target ?? existing?.TargetPrice,
            TargetCurrency = currency ?? existing?.TargetCurrency ?? "BRL",
            SteamAppId = SteamAppId,
            CoverUrl = CoverUrl,
            AddedAt = existing?.AddedAt ?? DateTimeOffset.UtcNow,
            Note = existing?.Note
        };
        // Saved locally first, then pushed to the backend. IsInWishlist turns true only after both
        // succeed.
        await _wishlistRepository.AddAsync(item);
        await _services.GetRequiredService<WishlistBackendSyncService>().PushAsync(item);
        IsInWishlist = true;
    }

    // ── Install, uninstall, play ─────────────────────────────
    private bool ComputeCanInstall() => !IsCatalogOnly && !IsInstalled && ActiveInstall is null && InstallOwnership is not null;

    /// <summary>
    /// Uninstall needs at least one installed ownership whose registered provider can uninstall.
    /// </summary>
    private bool ComputeCanUninstall() =>
        _game.Ownerships.Any(ownership => ownership.IsInstalled && _providers.GetValueOrDefault(ownership.ProviderId)?.CanUninstall == true);

    /// <summary>
    /// Asks for the folder (starting at the one remembered for the store), then runs the install as
    /// a DownloadCenter item, so the page and the Downloads page show the same progress, pause,
    /// resume and cancel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanInstall))]
    private async Task InstallAsync()
    {
        // The ownership is looked up again here and the command returns quietly if none can
        // install any more.
        if (InstallOwnership is not { } ownership)
            return;
        var provider = _providers[ownership.ProviderId];
        // The picker starts at the folder last used for this store. A blank result, as from
        // cancelling, aborts before anything changes.
        var basePath = await _folderPicker.PickAsync(
            L.Get("Game.ChooseInstallFolder"),
            _uiSettings.GetInstallBasePath(ownership.ProviderId) ?? string.Empty);
        if (string.IsNullOrWhiteSpace(basePath))
            return;
        // The folder is remembered per store before the install starts, so it is kept even if the
        // install fails.
        _uiSettings.SetInstallBasePath(ownership.ProviderId, basePath);

        // The token source lives only as long as this method call.
        using var cancellation = new CancellationTokenSource();
        // control tells the install service, alongside the token, whether a stop should keep
        // partial data.
        var control = new InstallCancellationState();
        _installCancellation = cancellation;
        _installControl = control;
        // Byte counters restart for each install, so the transfer label only ever describes this
        // run.
        _installBytesDownloaded = _installBytesTotal = null;
        _installBytesPerSecond = null;
        // The Epic flag goes to the download center. The first callback is pause (PreservePartial
        // true) and the second is cancel (false); both cancel the same token.
        var item = _downloadCenter.Start(
            _game,
            ownership.ProviderId,
            provider.Name,
            basePath,
            string.Equals(ownership.ProviderId, StoreIds.Epic, StringComparison.OrdinalIgnoreCase),
            () =>
            {
                control.PreservePartial = true;
                cancellation.Cancel();
            },
            () =>
            {
                control.PreservePartial = false;
                cancellation.Cancel();
            });
        // Tracking starts before the install, so the page shows the item at once; its task is
        // awaited at the end.
        var followed = TrackAsync(item);
        var progress = new Progress<ProviderTaskProgress>(update =>
        {
            // Reports still queued when the install ends must not overwrite its final state.
            if (!item.IsActive)
                return;
            item.Update(update.Stage, update.Percent);
            // A report without byte figures keeps the last known values, so the label does not
            // blank out between updates.
            _installBytesDownloaded = update.BytesDownloaded ?? _installBytesDownloaded;
            _installBytesTotal = update.BytesTotal ?? _installBytesTotal;
            _installBytesPerSecond = update.BytesPerSecond ?? _installBytesPerSecond;
            InstallTransferLabel = TransferLabel();
        });

        try
        {
            // Installs item.Game, the game the download item was created with.
            var result = await _installService.InstallAsync(item.Game, progress, cancellation.Token, basePath, control);
            if (result.Success)
            {
                _installedPath = result.InstallPath;
                item.Complete(result.Message);
            }
            else
            {
                // Message and error are joined with a space and trimmed, so a missing part leaves
                // no stray space.
                item.Fail((result.Message + " " + result.Error).Trim());
            }
        }
        catch (OperationCanceledException)
        {
            // The flag set by whichever callback fired decides whether the item ends paused or
            // cancelled.
            if (control.PreservePartial)
                item.Paused(L.Get("Game.InstallPaused"));
            else
                item.Canceled(L.Get("Game.InstallCanceled"));
        }
        catch (Exception error)
        {
            item.Fail(error.Message);
        }
        finally
        {
            // Whatever the outcome, the token reference is cleared and the download center's state
            // is persisted.
            _installCancellation = null;
            _downloadCenter.Persist();
        }

        // A paused download has not ended; otherwise the page settles before the command ends.
        if (!item.IsPaused)
            await followed;
    }

    private string? TransferLabel()
    {
        // No label until a report carries a downloaded byte count. Example: 1610612736 of
        // 4294967296 bytes at 10485760 bytes/s reads "1.5 GB / 4.0 GB • 10.0 MB/s".
        if (_installBytesDownloaded is not { } downloaded)
            return null;
        var label = _installBytesTotal is { } total ? $"{Size(downloaded)} / {Size(total)}" : Size(downloaded);
        return _installBytesPerSecond is { } speed ? $"{label} • {Size((long)speed)}/s" : label;
    }

    /// <summary>
    /// 2^30 bytes or more show in GB, anything smaller in MB (2^20 bytes), with one decimal in the
    /// UI culture. Example: 536870912 bytes reads "512.0 MB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1L << 30
        ? (bytes / (double)(1L << 30)).ToString("0.0", L.Culture) + " GB"
        : (bytes / (double)(1L << 20)).ToString("0.0", L.Culture) + " MB";

    /// <summary>
    /// The page follows a download item, whether it runs from here or was resumed in Downloads,
    /// until the item ends (completed, failed or cancelled; a paused item has not ended).
    /// </summary>
    private async Task TrackAsync(DownloadItemViewModel item)
    {
        // Only one item is followed at a time. The previous item's handler is removed before the
        // new one is attached.
        if (ActiveInstall is not null)
            ActiveInstall.PropertyChanged -= OnInstallItemChanged;
        ActiveInstall = item;
        item.PropertyChanged += OnInstallItemChanged;
        ShowInstallState(item);
        CanInstall = ComputeCanInstall();

        // If another item replaced this one while it ran, this call leaves the page alone.
        await item.Completion;
        if (!ReferenceEquals(item, ActiveInstall))
            return;
        item.PropertyChanged -= OnInstallItemChanged;
        ShowInstallState(item);
        ActiveInstall = null;
        InstallTransferLabel = null;
        // Only completion marks the store's ownership installed. It also starts a library refresh
        // without waiting for it.
        if (item.IsCompleted)
        {
            SetInstalled(item.ProviderId, true, _installedPath);
            _ = _refreshLibraryAfterInstall();
        }

        CanInstall = ComputeCanInstall();
    }

    private void OnInstallItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events from an item that is no longer followed are ignored.
        if (sender is DownloadItemViewModel item && ReferenceEquals(item, ActiveInstall))
            ShowInstallState(item);
    }

    private void ShowInstallState(DownloadItemViewModel item)
    {
        IsInstalling = item.IsActive;
        InstallProgress = item.Progress;
        // Indeterminate only while active, so a stopped item never shows an indeterminate bar.
        IsInstallProgressIndeterminate = item.IsActive && item.IsIndeterminate;
        // Progress is rounded to a whole percent: 42.6 shows as "43%".
        InstallProgressLabel = $"{item.Progress:0}%";
        InstallStatus = item.Status;
        // Byte counts come only from an install this page runs, so they go once it stops.
        if (!item.IsActive)
            InstallTransferLabel = null;
        // Title order: active, then paused, then completed; anything else counts as stopped.
        InstallPanelLabel = item.IsActive ? L.Format("Game.InstallingVia", item.Store)
            : item.IsPaused ? L.Get("Game.InstallPausedTitle")
            : item.IsCompleted ? L.Get("Game.InstallDoneTitle")
            : L.Get("Game.InstallStoppedTitle");
    }

    /// <summary>
    /// Does nothing when no install is being followed.
    /// </summary>
    private void CancelInstall() => ActiveInstall?.Cancel();

    /// <summary>The page's copy of the game follows an install or uninstall until the library reloads.</summary>
    private void SetInstalled(string providerId, bool installed, string? installPath)
    {
        // The Game is rebuilt with a new Ownerships array instead of being changed in place. The
        // store match ignores case, and a null install path keeps the ownership's old one.
        _game = new Game
        {
            Id = _game.Id,
            Title = _game.Title,
            MatchKey = _game.MatchKey,
            Metadata = _game.Metadata,
            Offers = _game.Offers,
            Ownerships = _game.Ownerships
                .Select(ownership => string.Equals(ownership.ProviderId, providerId, StringComparison.OrdinalIgnoreCase)
                    ? ownership with { IsInstalled = installed, InstallPath = installPath ?? ownership.InstallPath }
                    : ownership)
                .ToArray()
        };
        // Derived state is recomputed from the new copy. RequestUninstallCommand is told to query
        // CanExecute again so its button follows the new install state.
        Ownerships = _game.Ownerships.Select(ownership => new OwnershipViewModel(ownership, _providers)).ToArray();
        IsInstalled = _game.IsInstalled;
        CanInstall = ComputeCanInstall();
        CanUninstall = ComputeCanUninstall();
        RequestUninstallCommand.NotifyCanExecuteChanged();
    }

    private void RequestUninstall() => IsUninstallConfirmationVisible = true;

    private void CancelUninstall() => IsUninstallConfirmationVisible = false;

    private async Task ConfirmUninstallAsync()
    {
        // The confirmation closes before work starts. The panel shows the uninstalling title, then
        // the result's joined message and error.
        IsUninstallConfirmationVisible = false;
        InstallPanelLabel = L.Get("Game.Uninstalling");
        InstallStatus = null;
        var result = await _uninstallService.UninstallAsync(_game);
        InstallPanelLabel = L.Get(result.Success ? "Game.UninstalledTitle" : "Game.UninstallFailedTitle");
        InstallStatus = (result.Message + " " + result.Error).Trim();
        // Only a success that names its store updates the page's copy and waits for the library
        // refresh.
        if (result.Success && result.ProviderId is { } providerId)
        {
            SetInstalled(providerId, false, null);
            await _refreshLibraryAfterInstall();
        }
    }

    [RelayCommand]
    private async Task PlayAsync()
    {
        InstallPanelLabel = L.Get("Game.Launching");
        InstallStatus = null;
        var result = await _launchService.LaunchAsync(_game);
        // A play session is tracked only after a successful launch.
        if (result.Success)
            _services.GetRequiredService<GameSessionTracker>().Begin(_game);
        InstallPanelLabel = L.Get(result.Success ? "Game.LaunchedTitle" : "Game.LaunchFailedTitle");
        InstallStatus = (result.Message + " " + result.Error).Trim();
    }

    // ── Notes ────────────────────────────────────────────────
    private async Task LoadNotesAsync()
    {
        try
        {
            // Notes are shown newest first, and the section expands by itself when there are any.
            var notes = await _backendAccount.GetGameNotesAsync(GameKey);
            Notes.Clear();
            foreach (var note in notes.OrderByDescending(note => note.CreatedAt))
                Notes.Add(new GameNoteViewModel(note));
            IsNotesExpanded = Notes.Count > 0;
        }
        catch
        {
            // On failure the notes already shown stay, and only the status message changes.
            NoteStatus = L.Get("Game.NotesUnavailable");
        }
    }

    private void OpenNoteEditor()
    {
        NoteTitle = string.Empty;
        NoteContent = string.Empty;
        // The editor always opens blank with the first note kind selected.
        SelectedNoteKind = NoteKinds[0];
        NoteStatus = string.Empty;
        IsNoteEditorVisible = true;
    }

    private void CancelNoteEditor() => IsNoteEditorVisible = false;

    private async Task SaveNoteAsync()
    {
        var content = NoteContent?.Trim() ?? string.Empty;
        // Content is trimmed first, so a note of only whitespace counts as empty.
        if (content.Length == 0)
        {
            NoteStatus = L.Get("Game.NoteEmpty");
            return;
        }

        // Without a title the note is named by the start of its content.
        var title = string.IsNullOrWhiteSpace(NoteTitle) ? content[..Math.Min(60, content.Length)] : NoteTitle.Trim();
        try
        {
            // The saved note goes to the top of the list, which keeps newest first. Example: an
            // untitled 100-character note is titled by its first 60 characters.
            var saved = await _backendAccount.SaveGameNoteAsync(null, GameKey, title, content, SelectedNoteKind);
            Notes.Insert(0, new GameNoteViewModel(saved));
            IsNoteEditorVisible = false;
            IsNotesExpanded = true;
            NoteStatus = L.Get("Game.NoteSaved");
        }
        catch
        {
            NoteStatus = L.Get("Game.NoteSaveFailed");
        }
    }

    private async Task DeleteNoteAsync(GameNoteViewModel? note)
    {
        if (note is null)
            return;
        try
        {
            // The note leaves the list only after the backend delete succeeds.
            await _backendAccount.DeleteGameNoteAsync(note.Id);
            Notes.Remove(note);
            NoteStatus = L.Get("Game.NoteDeleted");
        }
        catch
        {
            NoteStatus = L.Get("Game.NoteDeleteFailed");
        }
    }

    /// <summary>
    /// The note's content itself is opened as the link.
    /// </summary>
    public Task OpenNoteLinkAsync(GameNoteViewModel note) => _externalLinks.OpenAsync(note.Content);
}
