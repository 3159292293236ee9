/*
 * Drives the main window: it keeps one page view model per navigation key, swaps the current page
 * and reloads it, and holds the library snapshot that pages read through this instance.
 * InitializeAsync must run first. It starts connection monitoring, shows the Library page and
 * applies a cached snapshot if one loads, then syncs the library and the wishlist. Every sync goes
 * through RefreshAsync, so callers that arrive during a sync share the one running SyncAsync. Its
 * result goes to SetSnapshot, which rebuilds the sidebar and the connection summary. Download
 * events are posted to the UI thread to keep the Downloads badge current, and a finished download
 * starts a resync.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Library;
using Dalsavan.Application.Metadata;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Application.Shell;
using Dalsavan.Application.Wishlist;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.Deals;
using Dalsavan.Desktop.ViewModels.Discover;
using Dalsavan.Desktop.ViewModels.Downloads;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Dalsavan.Desktop.ViewModels.Library;
using Dalsavan.Desktop.ViewModels.Settings;
using Dalsavan.Desktop.ViewModels.Wishlist;
using Dalsavan.Domain.Catalog;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Desktop.ViewModels;

/// <summary>The main window: navigation, sidebar, search, library sync and the current page.</summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// How long a toast stays up before ShowNotification hides it, unless a newer toast has
    /// replaced it in the meantime.
    /// </summary>
    private static readonly TimeSpan NotificationDuration = TimeSpan.FromSeconds(4);
    private static LocalizationService L => LocalizationService.Instance;

    private readonly IServiceProvider _services;
    private readonly ILibraryCache _libraryCache;
    private readonly LibraryService _libraryService;
    private readonly IBackendConnectionService _connection;
    private readonly IBackendAccountService _backendAccount;
    private readonly DownloadCenter _downloads;
    /// <summary>
    /// Each page view model is created once by ActivateNavigation and then reused, so a page keeps
    /// its state when the user leaves it and comes back.
    /// </summary>
    private readonly Dictionary<NavigationKey, object> _pages = new();
    /// <summary>
    /// The last sync started; RefreshAsync returns it instead of starting another while it has not
    /// completed.
    /// </summary>
    private Task? _syncTask;
    /// <summary>
    /// Each ShowNotification increments this, and a delayed hide only acts if no newer toast has
    /// changed it since.
    /// </summary>
    private int _notificationVersion;
    /// <summary>
    /// True while ActivateNavigation sets SelectedNavigationItem itself, so
    /// OnSelectedNavigationItemChanged does not call ActivateNavigation again and recurse.
    /// </summary>
    private bool _navigating;

    public MainViewModel(
        IServiceProvider services,
        ILibraryCache libraryCache,
        LibraryService libraryService,
        IBackendConnectionService connection,
        IBackendAccountService backendAccount,
        DownloadCenter downloads)
    {
        _services = services;
        _libraryCache = libraryCache;
        _libraryService = libraryService;
        _connection = connection;
        _backendAccount = backendAccount;
        _downloads = downloads;
        NavigationItems =
        [
            new(NavigationKey.Library, L.Get("Library.Title"), Geometry.Parse("M4 4h7v7H4zM13 4h7v7h-7zM4 13h7v7H4zM13 13h7v7h-7z")),
            new(NavigationKey.Discover, L.Get("Shell.Nav.Discover"), Geometry.Parse("M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zm4 6-2.5 5.5L8 16l2.5-5.5z")),
            new(NavigationKey.Deals, L.Get("Shell.Nav.Deals"), Geometry.Parse("M3 12V3h9l9 9-9 9zM7.5 6a1.5 1.5 0 1 0 0 3 1.5 1.5 0 0 0 0-3z")),
            new(NavigationKey.Wishlist, L.Get("Wishlist.Title"), Geometry.Parse("M12 21 3.5 12.5A5 5 0 0 1 12 5.5a5 5 0 0 1 8.5 7z")),
            new(NavigationKey.Downloads, L.Get("Shell.Nav.Downloads"), Geometry.Parse("M11 3h2v10l3.5-3.5 1.4 1.4-5.9 5.9-5.9-5.9 1.4-1.4L11 13zM4 19h16v2H4z")),
            new(NavigationKey.Settings, L.Get("Shell.Nav.Settings"), Geometry.Parse("M10 2h4l.6 3 2.2 1.3 2.9-1 2 3.4-2.3 2v2.6l2.3 2-2 3.4-2.9-1-2.2 1.3-.6 3h-4l-.6-3-2.2-1.3-2.9 1-2-3.4 2.3-2v-2.6l-2.3-2 2-3.4 2.9 1L9.4 5zm2 7a3 3 0 1 0 0 6 3 3 0 0 0 0-6z")),
        ];
        // Downloads already in the list get their PropertyChanged handler in the loop below;
        // downloads added later get it in OnDownloadsChanged.
        _downloads.Items.CollectionChanged += OnDownloadsChanged;
        // The completion event may be raised off the UI thread, so the refresh is posted to it.
        _downloads.DownloadCompleted += () => Dispatcher.UIThread.Post(() => _ = RefreshAsync());
        foreach (var item in _downloads.Items)
        {
            item.PropertyChanged += OnDownloadChanged;
        }

        UpdateDownloadsBadge();
    }

    /// <summary>The current merged library.</summary>
    public LibrarySnapshot? Snapshot { get; private set; }

    public IReadOnlyList<NavigationItem> NavigationItems { get; }

    [ObservableProperty] public partial NavigationItem? SelectedNavigationItem { get; set; }
    [ObservableProperty] public partial object? CurrentPage { get; set; }
    [ObservableProperty] public partial string CurrentPageTitle { get; private set; } = string.Empty;
    [ObservableProperty] public partial string SearchText { get; set; } = string.Empty;
    [ObservableProperty] public partial IReadOnlyList<SidebarProviderViewModel> SidebarProviders { get; private set; } = [];

    [ObservableProperty] public partial string ConnectionSummary { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool HasStatusBadge { get; private set; }
    [ObservableProperty] public partial string StatusBadgeText { get; private set; } = string.Empty;
    [ObservableProperty] public partial string StatusBadgeToolTip { get; private set; } = string.Empty;
    [ObservableProperty] public partial string ProfileInitials { get; private set; } = "?";

    [ObservableProperty] public partial bool IsLoading { get; private set; }
    [ObservableProperty] public partial bool IsSyncing { get; private set; }
    [ObservableProperty] public partial string SyncStatusText { get; private set; } = string.Empty;
    [ObservableProperty] public partial double SyncProgress { get; private set; }
    [ObservableProperty] public partial bool IsSyncProgressIndeterminate { get; private set; } = true;
    [ObservableProperty] public partial bool HasError { get; private set; }
    [ObservableProperty] public partial string ErrorMessage { get; private set; } = string.Empty;
    [ObservableProperty] public partial bool IsNotificationVisible { get; private set; }
    [ObservableProperty] public partial string NotificationText { get; private set; } = string.Empty;

    /// <summary>Shows the Library page, then the cached library, then syncs it.</summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        // Connection changes can be raised on any thread, so the summary update is posted to the
        // UI thread.
        _connection.Changed += (_, _) => Dispatcher.UIThread.Post(UpdateConnection);
        _connection.StartMonitoring();
        UpdateConnection();
        // Not awaited: the profile loads alongside the library and only ever sets ProfileInitials.
        _ = LoadProfileAsync();
        // The Library page is selected before any data exists; IsLoading stays true until a
        // snapshot arrives.
        ActivateNavigation(NavigationKey.Library);
        try
        {
            var cached = await _libraryCache.LoadAsync();
            // The cache is applied only if no snapshot was set meanwhile, for example by a resync
            // after a finished download, so older cached data never replaces a newer snapshot.
            if (cached is not null && Snapshot is null)
            {
                SetSnapshot(cached);
                IsLoading = false;
                await ReloadCurrentPageAsync();
            }
        }
        catch (Exception)
        {
            // An unreadable cache only means the sync below is the first load.
        }

        // The wishlist syncs with the backend at start, whichever page is open.
        var wishlistSync = Get<WishlistBackendSyncService>().SyncAllAsync();
        // The wishlist sync was started before this line, so both syncs run at once; awaiting it
        // last lets an exception from it reach the caller of InitializeAsync.
        await RefreshAsync();
        await wishlistSync;
    }

    /// <summary>Opens the game page; its back returns to the page that opened it.</summary>
    public void OpenGame(Game game)
    {
        // Without a snapshot the game page has nothing to read, so the call does nothing.
        var snapshot = Snapshot;
        if (snapshot is null)
        {
            return;
        }

        // The page instance and title shown now are captured so the back action can show that same
        // instance again.
        var origin = CurrentPage;
        var originTitle = CurrentPageTitle;
        var page = new GameDetailsViewModel(
            game,
            snapshot,
            Get<IWishlistRepository>(),
            Get<GameLaunchService>(),
            Get<GameInstallService>(),
            Get<GameUninstallService>(),
            Get<IExternalLinkService>(),
            Get<IIgdbMetadataService>(),
            Get<IHltbMetadataService>(),
            Get<ILocalizedDescriptionService>(),
            Get<ISteamMediaService>(),
            Get<IGamePriceService>(),
            Get<IPriceHistoryService>(),
            Get<IGameMetadataOverlay>(),
            _backendAccount,
            Get<UiSettingsStore>(),
            Get<IFolderPicker>(),
            _downloads,
            OpenGame,
            () =>
            {
                // The title is restored here because ShowAsync only sets the page and reloads it.
                CurrentPageTitle = originTitle;
                _ = ShowAsync(origin);
            },
            NotifyWishlistChanged,
            () =>
            {
                // The local games page, to add the game's executable; its back returns to this game page.
                var gamePage = CurrentPage;
                // Captured when the local games page opens, which is while this game page is
                // current, so its back action returns here.
                var gameTitle = CurrentPageTitle;
                ShowPage(new LocalGamesPageViewModel(
                    Get<ILocalGameLibrary>(),
                    () =>
                    {
                        CurrentPageTitle = gameTitle;
                        _ = ShowAsync(gamePage);
                    },
                    RefreshAsync));
                return Task.CompletedTask;
            },
            RefreshAsync);
        CurrentPageTitle = game.Title;
        _ = ShowAsync(page);
    }

    /// <summary>Switches page; pressing the selected item again runs this again and reloads the page.</summary>
    public void ActivateNavigation(NavigationKey key)
    {
        // First throws for a key with no navigation item; the constructor creates one for every
        // key the switch below handles.
        var item = NavigationItems.First(navigationItem => navigationItem.Key == key);
        _navigating = true;
        SelectedNavigationItem = item;
        _navigating = false;
        if (!_pages.TryGetValue(key, out var page))
        {
            // ActivatorUtilities resolves the constructor parameters from the container and passes
            // this instance as the extra argument. Any key not listed falls through to Settings.
            page = key switch
            {
                NavigationKey.Library => ActivatorUtilities.CreateInstance<LibraryPageViewModel>(_services, this),
                NavigationKey.Discover => ActivatorUtilities.CreateInstance<DiscoverViewModel>(_services, this),
                NavigationKey.Deals => ActivatorUtilities.CreateInstance<DealsViewModel>(_services, this),
                NavigationKey.Wishlist => ActivatorUtilities.CreateInstance<WishlistViewModel>(_services, this),
                NavigationKey.Downloads => ActivatorUtilities.CreateInstance<DownloadsViewModel>(_services, this),
                _ => ActivatorUtilities.CreateInstance<SettingsViewModel>(_services, this),
            };
            _pages[key] = page;
        }

        CurrentPageTitle = item.Title;
        // A page that already exists is shown again and reloaded, which is how pressing the
        // selected item again refreshes it.
        _ = ShowAsync(page);
    }

    /// <summary>Shows a sub page (e.g. local games from Settings) as the current page.</summary>
    public void ShowPage(object pageViewModel) => _ = ShowAsync(pageViewModel);

    /// <summary>Re-syncs the library; a call during a sync joins the running one.</summary>
    public Task RefreshAsync() => _syncTask is { IsCompleted: false } ? _syncTask : _syncTask = SyncAsync();

    /// <summary>Shows the short toast; a newer text replaces it and restarts its time.</summary>
    public async void ShowNotification(string text)
    {
        // Example: toast A at 0 s sets version 1 and toast B at 2 s sets version 2; A's delay ends
        // at 4 s, sees 2 ≠ 1 and leaves B visible; B hides at 6 s.
        var version = ++_notificationVersion;
        NotificationText = text;
        IsNotificationVisible = true;
        await Task.Delay(NotificationDuration);
        if (version == _notificationVersion)
        {
            IsNotificationVisible = false;
        }
    }

    /// <summary>Tells the wishlist page to reload: now if it is shown, else it reloads when shown.</summary>
    public void NotifyWishlistChanged()
    {
        // When the wishlist page is not current nothing happens now, because ShowAsync reloads it
        // whenever it is shown again.
        if (_pages.TryGetValue(NavigationKey.Wishlist, out var wishlist) && ReferenceEquals(CurrentPage, wishlist))
        {
            _ = ReloadCurrentPageAsync();
        }
    }

    partial void OnSelectedNavigationItemChanged(NavigationItem? value)
    {
        // Only a selection that comes from the view navigates; a null selection is ignored.
        if (!_navigating && value is not null)
        {
            ActivateNavigation(value.Key);
        }
    }

    /// <summary>
    /// Pages that do not implement ISearchablePage ignore the text; ShowAsync applies it again
    /// whenever a page is shown.
    /// </summary>
    partial void OnSearchTextChanged(string value) => (CurrentPage as ISearchablePage)?.ApplySearch(value);

    [RelayCommand]
    private Task Refresh() => RefreshAsync();

    [RelayCommand]
    private Task Retry()
    {
        // This clears the error panel and shows the loading state before resyncing; if a sync is
        // already running, the command joins it.
        HasError = false;
        IsLoading = true;
        return RefreshAsync();
    }

    [RelayCommand]
    private void ManageAccounts() => ActivateNavigation(NavigationKey.Settings);

    /// <summary>
    /// GetRequiredService throws when the type is not registered.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    private async Task ShowAsync(object? page)
    {
        // The page is set first so that ReloadCurrentPageAsync loads this page, and the search
        // text is applied before that load.
        CurrentPage = page;
        (page as ISearchablePage)?.ApplySearch(SearchText);
        await ReloadCurrentPageAsync();
    }

    private async Task ReloadCurrentPageAsync()
    {
        // Pages that do not implement IPageViewModel are shown without any load.
        if (CurrentPage is not IPageViewModel page)
        {
            return;
        }

        try
        {
            await page.LoadAsync();
        }
        catch (Exception ex)
        {
            // Callers discard these tasks, so a failed load is reported as a toast instead of
            // being thrown.
            ShowNotification(ex.Message);
        }
    }

    private async Task SyncAsync()
    {
        HasError = false;
        IsSyncing = true;
        // The progress state is reset on each run, so a second sync does not start from the last
        // run's numbers.
        SyncProgress = 0;
        IsSyncProgressIndeterminate = true;
        SyncStatusText = L.Get("Shell.Syncing");
        // Progress<T> runs this callback on the synchronization context that was current when it
        // was created, so the service's reports update these properties there.
        var progress = new Progress<LibraryLoadProgress>(report =>
        {
            SyncStatusText = report.Stage;
            IsSyncProgressIndeterminate = report.IsIndeterminate || report.Total <= 0;
            // Example: 3 of 12 completed gives 25; a Total of 0 gives 0 with an indeterminate bar.
            SyncProgress = report.Total > 0 ? 100.0 * report.Completed / report.Total : 0;
        });
        try
        {
            // The snapshot is replaced only on success; a failed sync keeps the previous one.
            SetSnapshot(await _libraryService.RefreshAsync(progress));
            IsLoading = false;
            // The current page is reloaded so it reads the new snapshot.
            await ReloadCurrentPageAsync();
        }
        catch (Exception ex)
        {
            // Without any library yet the error panel offers Retry; with one, a toast is enough.
            if (Snapshot is null)
            {
                ErrorMessage = ex.Message;
                HasError = true;
            }
            else
            {
                ShowNotification(L.Format("Shell.SyncFailed", ex.Message));
            }
        }
        finally
        {
            IsSyncing = false;
            // IsLoading is cleared even on failure, so the error panel or the old library is shown
            // instead of a loading state.
            IsLoading = false;
        }
    }

    internal void SetSnapshot(LibrarySnapshot snapshot)
    {
        // Snapshot has a plain setter, not an observable property, so the change notification is
        // raised by hand on the next line.
        Snapshot = snapshot;
        OnPropertyChanged(nameof(Snapshot));
        SidebarProviders = snapshot.Providers.Select(provider => new SidebarProviderViewModel(provider)).ToArray();
        // The connection summary counts linked stores in the snapshot, so it is recomputed with
        // every new snapshot.
        UpdateConnection();
    }

    private void UpdateConnection()
    {
        // Counts providers whose id is not "local", that are not demos and whose account is
        // linked; with no snapshot the count is 0.
        var connectedStores = Snapshot?.Providers.Count(provider => provider.Id != "local" && !provider.IsDemo && provider.IsAccountLinked) ?? 0;
        ConnectionSummary = L.Format(
            "Shell.ConnectionSummary",
            DisplayFormat.CountLabel(connectedStores, L.Get("Shell.ConnectedStore"), L.Get("Shell.ConnectedStores")),
            L.Get("Shell.Backend." + _connection.Status));
        // The badge shows only for Offline or Degraded; its text key is built from the status name
        // in the same way as the summary's.
        HasStatusBadge = _connection.Status is BackendConnectionStatus.Offline or BackendConnectionStatus.Degraded;
        StatusBadgeText = HasStatusBadge ? L.Get("Shell.Badge." + _connection.Status) : string.Empty;
        StatusBadgeToolTip = _connection.Message;
    }

    private async Task LoadProfileAsync()
    {
        try
        {
            var account = await _backendAccount.GetAccountAsync();
            // ProfileInitials keeps its starting value "?" until an account loads.
            ProfileInitials = DisplayFormat.Initials(account.DisplayName);
        }
        catch (Exception)
        {
            // Offline: the initials stay as they are.
        }
    }

    private void OnDownloadsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // NewItems is null for actions that add nothing, and the empty array skips the loop in
        // that case.
        foreach (INotifyPropertyChanged item in e.NewItems ?? Array.Empty<object>())
        {
            item.PropertyChanged += OnDownloadChanged;
        }

        // The collection may change off the UI thread, so the badge update is posted to it.
        Dispatcher.UIThread.Post(UpdateDownloadsBadge);
    }

    /// <summary>
    /// Any property change on any download recounts the active ones.
    /// </summary>
    private void OnDownloadChanged(object? sender, PropertyChangedEventArgs e) => Dispatcher.UIThread.Post(UpdateDownloadsBadge);

    private void UpdateDownloadsBadge()
    {
        var active = _downloads.Items.Count(item => item.IsActive);
        // Example: two active downloads give the badge "2"; with none, null clears the badge.
        NavigationItems.First(item => item.Key == NavigationKey.Downloads).BadgeText = active > 0 ? active.ToString() : null;
    }
}
