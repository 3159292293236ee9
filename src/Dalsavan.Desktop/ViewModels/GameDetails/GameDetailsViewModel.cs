/*
 * Backs the game details page. The constructor stores a game, a library snapshot, the services it
 * needs and the host's callbacks, then builds lookup tables from the snapshot, fills the display
 * properties and wires up the commands. ApplyMetadata reads one resolved metadata record and fills
 * the display text from it, falling back to localized placeholders or search links when fields are
 * missing. Toolkit-generated observable properties hold the note editor, chip, offer and price
 * state. These start at neutral values (a dash, empty lists, a "searching" message). Navigation
 * and library refresh go through the callbacks, not direct references.
 */
using System.Collections.ObjectModel;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Shell;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.Services;
using Dalsavan.Domain.Catalog;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

public partial class GameDetailsViewModel : ViewModelBase
{
    /// <summary>
    /// Returns LocalizationService.Instance each time it is read, giving the class a short alias
    /// for localized strings.
    /// </summary>
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>
    /// This is the only game field that is not readonly, so the displayed game can be reassigned
    /// after construction.
    /// </summary>
    private Game _game;
    /// <summary>
    /// Lookup by provider Id with ordinal, case-sensitive keys, built once from the snapshot in the
    /// constructor.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ProviderInfo> _providers;
    private readonly IWishlistRepository _wishlistRepository;
    private readonly GameLaunchService _launchService;
    private readonly GameInstallService _installService;
    private readonly GameUninstallService _uninstallService;
    private readonly IExternalLinkService _externalLinks;
    private readonly IIgdbMetadataService _igdbMetadata;
    private readonly IHltbMetadataService _hltbMetadata;
    private readonly ILocalizedDescriptionService _localizedDescriptions;
    private readonly ISteamMediaService _steamMedia;
    private readonly IGamePriceService _gamePriceService;
    private readonly IPriceHistoryService _priceHistoryService;
    private readonly IGameMetadataOverlay _metadataOverlay;
    private readonly IBackendAccountService _backendAccount;
    private readonly UiSettingsStore _uiSettings;
    private readonly IFolderPicker _folderPicker;
    private readonly DownloadCenter _downloadCenter;
    /// <summary>
    /// Holds one game per Id, taken from the snapshot, for lookups of other library entries.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Game> _libraryGames;
    /// <summary>
    /// Holds only add-ons that have an installed copy, keyed by their provider add-on Id.
    /// </summary>
    private readonly IReadOnlyDictionary<string, OwnedAddon> _ownedAddons;
    /// <summary>
    /// Host-supplied callbacks: open another game, go back, report a wishlist change, associate a
    /// local launcher and refresh the library after an install.
    /// </summary>
    private readonly Action<Game> _openGame;
    private readonly Action _back;
    private readonly Action _wishlistChanged;
    private readonly Func<Task> _associateLocalLaunch;
    private readonly Func<Task> _refreshLibraryAfterInstall;
    private readonly IServiceProvider _services;
    /// <summary>
    /// Install cancellation source and its control state; both are null until set.
    /// </summary>
    private CancellationTokenSource? _installCancellation;
    private InstallCancellationState? _installControl;
    private PriceHistory? _priceHistory;
    /// <summary>
    /// Download progress figures; they are null while no value is known.
    /// </summary>
    private long? _installBytesDownloaded;
    private long? _installBytesTotal;
    private double? _installBytesPerSecond;

    public GameDetailsViewModel(
        Game game,
        LibrarySnapshot snapshot,
        IWishlistRepository wishlistRepository,
        GameLaunchService launchService,
        GameInstallService installService,
        GameUninstallService uninstallService,
        IExternalLinkService externalLinks,
        IIgdbMetadataService igdbMetadata,
        IHltbMetadataService hltbMetadata,
        ILocalizedDescriptionService localizedDescriptions,
        ISteamMediaService steamMedia,
        IGamePriceService gamePriceService,
        IPriceHistoryService priceHistoryService,
        IGameMetadataOverlay metadataOverlay,
        IBackendAccountService backendAccount,
        UiSettingsStore uiSettings,
        IFolderPicker folderPicker,
        DownloadCenter downloadCenter,
        Action<Game> openGame,
        Action back,
        Action wishlistChanged,
        Func<Task> associateLocalLaunch,
        Func<Task> refreshLibraryAfterInstall,
        string? backLabel = null,
        IServiceProvider? services = null)
    {
        // Services the constructor is not given (store links, wishlist sync, session tracking)
        // come from the application's container unless a caller hands its own.
        _services = services ?? App.Services;
        _game = game;
        _wishlistRepository = wishlistRepository;
        _launchService = launchService;
        _installService = installService;
        _uninstallService = uninstallService;
        _externalLinks = externalLinks;
        _igdbMetadata = igdbMetadata;
        _hltbMetadata = hltbMetadata;
        _localizedDescriptions = localizedDescriptions;
        _steamMedia = steamMedia;
        _gamePriceService = gamePriceService;
        _priceHistoryService = priceHistoryService;
        _metadataOverlay = metadataOverlay;
        _backendAccount = backendAccount;
        _uiSettings = uiSettings;
        _folderPicker = folderPicker;
        _downloadCenter = downloadCenter;
        _openGame = openGame;
        _back = back;
        _wishlistChanged = wishlistChanged;
        _associateLocalLaunch = associateLocalLaunch;
        _refreshLibraryAfterInstall = refreshLibraryAfterInstall;
        // ToDictionary throws an ArgumentException if two providers share an Id, unlike the games
        // table below, which groups first.
        _providers = snapshot.Providers.ToDictionary(p => p.Id, StringComparer.Ordinal);
        // Grouping before ToDictionary lets duplicate Ids in the snapshot through without
        // throwing; the first game listed for an Id wins.
        _libraryGames = snapshot.Games
            .GroupBy(g => g.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // For add-on X with entries [not installed, installed], the installed entry is kept; an
        // add-on with only uninstalled entries is left out of the table.
        _ownedAddons = snapshot.Addons
            .GroupBy(a => a.ProviderAddonId, StringComparer.Ordinal)
            .Where(g => g.Any(a => a.IsInstalled))
            .ToDictionary(g => g.Key, g => g.First(a => a.IsInstalled), StringComparer.Ordinal);
        Title = game.Title;
        CoverBrush = DisplayFormat.CoverGradient(game.AccentColor);
        HeroBrush = DisplayFormat.HeroGradient(game.AccentColor);
        AccentBrush = DisplayFormat.Brush(game.AccentColor, "#7C5CFF");
        CoverInitials = DisplayFormat.Initials(game.Title);
        // Must run after all the fields above are assigned, because it reads _metadataOverlay.
        ApplyMetadata(game);
        IsStorylineExpanded = false;
        ToggleStorylineCommand = new RelayCommand(ToggleStoryline);

        // Each ownership is resolved against _providers, so this must come after that table is
        // built.
        Ownerships = game.Ownerships.Select(ownership => new OwnershipViewModel(ownership, _providers)).ToArray();
        Offers = Array.Empty<OfferViewModel>();
        BestOffer = null;
        IsInstalled = game.IsInstalled;
        // A game the user does not own is treated as a catalog entry; this flag chooses the
        // default back label below.
        IsCatalogOnly = !game.IsOwned;
        // An explicit backLabel always wins; otherwise the text depends on IsCatalogOnly, which is
        // why that line comes first.
        BackLabel = backLabel ?? (IsCatalogOnly ? L.Get("Game.BackToCatalog") : L.Get("Common.BackToLibrary"));
        OwnershipCountLabel = DisplayFormat.CountLabel(
            Ownerships.Count,
            L.Get("Common.StoreSingular"),
            L.Get("Common.StorePlural"));
        // Computed once here; RequestUninstallCommand's can-execute check reads CanUninstall.
        CanInstall = ComputeCanInstall();
        CanUninstall = ComputeCanUninstall();
        // Runs after Offers is emptied and BestOffer is cleared, so the offer display starts from
        // the no-offer state.
        UpdateOfferState();
        BackCommand = new RelayCommand(() => _back());
        OpenCriticCommand = new AsyncRelayCommand(OpenCriticAsync);
        OpenIgdbCommand = new AsyncRelayCommand(OpenIgdbAsync);
        OpenHltbCommand = new AsyncRelayCommand(OpenHltbAsync);
        // Can-execute lambdas read state at query time, and the toolkit re-queries them only when
        // NotifyCanExecuteChanged is raised.
        CancelInstallCommand = new RelayCommand(CancelInstall, () => ActiveInstall is not null);
        RequestUninstallCommand = new RelayCommand(RequestUninstall, () => CanUninstall);
        ConfirmUninstallCommand = new AsyncRelayCommand(ConfirmUninstallAsync, () => IsUninstallConfirmationVisible);
        CancelUninstallCommand = new RelayCommand(CancelUninstall);
        UseHistoryTargetCommand = new AsyncRelayCommand(UseHistoryTargetAsync, () => HasHistoryTarget);
        // Wraps the host callback directly; this class does no work of its own for the
        // association.
        AssociateLocalLaunchCommand = new AsyncRelayCommand(_associateLocalLaunch);
        ToggleNotesExpandedCommand = new RelayCommand(() => IsNotesExpanded = !IsNotesExpanded);
        OpenNoteEditorCommand = new RelayCommand(OpenNoteEditor);
        CancelNoteEditorCommand = new RelayCommand(CancelNoteEditor);
        SaveNoteCommand = new AsyncRelayCommand(SaveNoteAsync);
        DeleteNoteCommand = new AsyncRelayCommand<GameNoteViewModel>(DeleteNoteAsync);
    }

    /// <summary>
    /// Fills the page's display fields from the game as the metadata overlay resolves it; runs at
    /// construction and again after enrichment.
    /// </summary>
    private void ApplyMetadata(Game game)
    {
        // Every display field below is filled from this single resolved metadata record, so the
        // page reads the overlay once and not per property.
        var metadata = _metadataOverlay.Resolve(game, true).Metadata;
        // A localized placeholder replaces a missing summary so the page never shows an empty text
        // block.
        Summary = metadata.Summary ?? L.Get("Game.SummaryUnavailable");
        // Uses the stored summary language when there is one, otherwise detects it from the
        // summary text, then normalizes the result.
        SummaryLanguage = NormalizeLanguage(
            metadata.SummaryLanguage
            ?? TextLanguageDetector.Detect(metadata.Summary));
        // Falls back to the store-library label only when a summary exists; with neither a source
        // nor a summary, the source stays null.
        SummarySource = metadata.SummarySource ?? (metadata.Summary is null ? null : L.Get("Common.StoreLibrary"));
        DeveloperLabel = metadata.Developer ?? L.Get("Game.NotInformed");
        PublisherLabel = metadata.Publisher ?? L.Get("Game.NotInformed");
        ReleaseDateLabel = DisplayFormat.Date(metadata.ReleaseDate);
        GenresText = FormatGenres(metadata.Genres);
        PlatformsText = DisplayFormat.Platforms(metadata.Platforms);
        CoverUrl = metadata.CoverUrl;
        HeroUrl = metadata.HeroUrl;

        // Blank URLs are dropped before numbering, so ["a", "", "b"] gives screenshots 1 and 2
        // with no gap.
        Screenshots = metadata.Screenshots
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .Select((url, i) => new GameScreenshotViewModel(i + 1, url))
            .ToArray();
        // Prefers the general critic score and falls back to Metacritic; when both are missing,
        // HasCritic is false and a dash is shown.
        var criticValue = metadata.CriticScore ?? metadata.MetacriticScore;
        HasCritic = criticValue is not null;
        CriticScore = criticValue?.ToString("0") ?? "—";
        CriticQualifier = DisplayFormat.CriticQualifier(criticValue);
        CriticSource = ResolveCriticSource(metadata);
        // The switch matches case exactly; any other source, including null, gets the "CR" label.
        CriticShortLabel = CriticSource switch
        {
            "IGDB" => "IGDB",
            "METACRITIC" => "MC",
            _ => "CR",
        };
        // Tries the stored critic URL, then the Metacritic URL, and finally builds a search link
        // from the escaped title, so "Half Life" becomes "Half%20Life".
        CriticUrl = metadata.CriticUrl ?? metadata.MetacriticUrl ?? (
            CriticSource.Equals("IGDB", StringComparison.OrdinalIgnoreCase)
                ? "https://www.igdb.com/search?q=" + Uri.EscapeDataString(game.Title)
                : "https://www.metacritic.com/search/" + Uri.EscapeDataString(game.Title) + "/");
        // Demo and Provider get localized names, null or empty means the local library, and any
        // other source name is shown as it is.
        MetadataSourceLabel = metadata.MetadataSource switch
        {
            "Demo" => L.Get("Game.Demo"),
            "Provider" => L.Get("Common.StoreLibrary"),
            null or "" => L.Get("Common.LocalLibrary"),
            _ => metadata.MetadataSource
        };
        // Unlike the label switch above, this comparison ignores case, so "igdb" also marks the
        // game as enriched.
        IsIgdbEnriched = string.Equals(metadata.MetadataSource, "IGDB", StringComparison.OrdinalIgnoreCase);
        HltbMainLabel = DisplayFormat.Hours(metadata.HltbMainHours);
        HltbExtraLabel = DisplayFormat.Hours(metadata.HltbExtraHours);
        HltbCompletionistLabel = DisplayFormat.Hours(metadata.HltbCompletionistHours);
        // With no stored link, falls back to a HowLongToBeat search for the escaped title.
        HltbUrl = metadata.HltbUrl ?? "https://howlongtobeat.com/?q=" + Uri.EscapeDataString(game.Title);
        // Runs last so the rich fields come from the same resolved record as the basic ones.
        ApplyRichMetadata(metadata);
    }

    /// <summary>
    /// An ObservableCollection, so adding or removing notes updates the bound list without
    /// replacing the property.
    /// </summary>
    public ObservableCollection<GameNoteViewModel> Notes { get; } =
        new();

    /// <summary>
    /// A fixed list of two kinds; the default for SelectedNoteKind below matches the first one.
    /// </summary>
    public IReadOnlyList<string> NoteKinds { get; } =
        ["Texto", "Link"];

    /// <summary>
    /// Set only in the constructor, so ApplyMetadata's later runs never change the title.
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// The toolkit generates a public Summary property with change notification from this field;
    /// the fields below follow the same pattern.
    /// </summary>
    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _developerLabel;

    [ObservableProperty]
    private string _publisherLabel;

    [ObservableProperty]
    private string _releaseDateLabel;

    [ObservableProperty]
    private string _genresText;

    [ObservableProperty]
    private string _platformsText;

    /// <summary>
    /// Starts empty so that a new note begins with blank inputs.
    /// </summary>
    [ObservableProperty]
    private string? _noteTitle = string.Empty;

    [ObservableProperty]
    private string? _noteContent = string.Empty;

    [ObservableProperty]
    private string _selectedNoteKind = "Texto";

    [ObservableProperty]
    private bool _isNotesExpanded;

    [ObservableProperty]
    private string _noteStatus = string.Empty;

    [ObservableProperty]
    private bool _isNoteEditorVisible;

    /// <summary>
    /// Unlike _themes, this field has no [ObservableProperty], so the toolkit generates no property
    /// or change notification for it.
    /// </summary>
    private IReadOnlyList<ChipViewModel> _alternativeNames = Array.Empty<ChipViewModel>();

    [ObservableProperty]
    private IReadOnlyList<ChipViewModel> _themes = Array.Empty<ChipViewModel>();

    private IReadOnlyList<ChipViewModel> _keywords = Array.Empty<ChipViewModel>();

    private IReadOnlyList<LanguageSupportViewModel> _languageSupports = Array.Empty<LanguageSupportViewModel>();

    [ObservableProperty]
    private IReadOnlyList<ChipViewModel> _gameModes = Array.Empty<ChipViewModel>();

    private IReadOnlyList<RelatedGameViewModel> _dlcs = Array.Empty<RelatedGameViewModel>();

    private IReadOnlyList<RelatedGameViewModel> _relatedGames = Array.Empty<RelatedGameViewModel>();

    private IReadOnlyList<GameScreenshotViewModel> _gameImages = Array.Empty<GameScreenshotViewModel>();

    private IReadOnlyList<GameVideoViewModel> _gameVideos = Array.Empty<GameVideoViewModel>();

    [ObservableProperty]
    private IReadOnlyList<OfferViewModel> _barterOffers = Array.Empty<OfferViewModel>();

    /// <summary>
    /// Starts in the loading state with a "searching" message until the offer state is updated.
    /// </summary>
    [ObservableProperty]
    private bool _isOffersLoading = true;

    [ObservableProperty]
    private string _offerStatusMessage = L.Get("Deals.StatusSearching");

    [ObservableProperty]
    private string _offerSource = string.Empty;

    /// <summary>
    /// A dash stands in for each price figure until price data is shown.
    /// </summary>
    [ObservableProperty]
    private string _historicalLowDisplay = "—";

    [ObservableProperty]
    private string _historicalLowTitle = L.Get("Common.LowestRecorded");

    [ObservableProperty]
    private string _yearLowDisplay = "—";

    [ObservableProperty]
    private string _yearLowTitle = L.Get("Game.Last12Months");

    [ObservableProperty]
    private string _regionalPriceDisplay = "—";

    [ObservableProperty]
    private string _regionalPriceTitle = L.Get("Common.BestOfferInRegion");

    [ObservableProperty]
    private IReadOnlyList<PriceHistoryPointViewModel> _priceHistoryPoints = Array.Empty<PriceHistoryPointViewModel>();

    [ObservableProperty]
    private string _lowestPriceDisplay = L.Get("Common.NoOfferAvailable");

    [ObservableProperty]
    private string _lowestPriceTitle = string.Empty;

    [ObservableProperty]
    private string _lowestPriceAction = string.Empty;

    /// <summary>
    /// Starts true; UseHistoryTargetCommand is enabled only while this is true.
    /// </summary>
    [ObservableProperty]
    private bool _hasHistoryTarget = true;

    /// <summary>
    /// Default localized label for the Epic install button.
    /// </summary>
    [ObservableProperty]
    private string _epicInstallButtonText = L.Get("Game.EpicInstall");
}
