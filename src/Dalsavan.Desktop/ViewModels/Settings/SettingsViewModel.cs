/*
 * Drives the Settings page. LoadAsync rebuilds one account row per registered provider, reads the
 * stored price region and then loads the paired devices. The sign-in commands on a row call back
 * into ConnectAsync or ConnectInTerminalAsync, and both run through RunSignInAsync. That method
 * marks the row busy and runs the sign-in; on success it refreshes the shell's library and then
 * rebuilds the rows so their status shows the new link. A region change is saved as soon as the
 * selection differs from the stored code, and pairing asks the backend for a code that is shown
 * both as text and as a QR image.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Backend;
using Dalsavan.Application.Pricing;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.Views.Settings;
using QRCoder;

namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// The Settings page: store accounts, games added by hand, diagnostics, the region for prices and
/// the devices paired with the backend account.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase, IPageViewModel
{
    private static LocalizationService L => LocalizationService.Instance;
    private readonly IGameProviderRegistry _registry;
    private readonly IReadOnlyDictionary<string, IProviderAccountConnector> _connectors;
    private readonly IProviderLoginPrompt _prompt;
    private readonly SteamLinkService _steamLink;
    private readonly IRegionSettingsStore _regions;
    private readonly IBackendAccountService _backend;
    private readonly ILocalGameLibrary _localGames;
    private readonly DiagnosticService _diagnostics;
    private readonly MainViewModel _shell;
    /// <summary>
    /// Null until LoadAsync has read the store; while it is null, region changes are never saved.
    /// </summary>
    private RegionSettings? _regionSettings;

    /// <summary>
    /// Injected connectors come first in the concatenation, so when an injected connector and a
    /// provider share an id, DistinctBy keeps the injected one; ids are matched ignoring case.
    /// </summary>
    public SettingsViewModel(
        IGameProviderRegistry registry,
        IEnumerable<IProviderAccountConnector> connectors,
        IProviderLoginPrompt prompt,
        SteamLinkService steamLink,
        IRegionSettingsStore regions,
        IBackendAccountService backend,
        ILocalGameLibrary localGames,
        DiagnosticService diagnostics,
        MainViewModel shell)
    {
        _registry = registry;
        // A provider may be its own connector or have one registered beside it.
        _connectors = connectors.Concat(registry.Providers.OfType<IProviderAccountConnector>())
            .DistinctBy(connector => connector.ProviderId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(connector => connector.ProviderId, StringComparer.OrdinalIgnoreCase);
        _prompt = prompt;
        _steamLink = steamLink;
        _regions = regions;
        _backend = backend;
        _localGames = localGames;
        _diagnostics = diagnostics;
        _shell = shell;
    }

    public ObservableCollection<ProviderAccountViewModel> Accounts { get; } = [];
    public ObservableCollection<PairedDeviceViewModel> Devices { get; } = [];
    public IReadOnlyList<RegionOption> Regions => RegionCatalog.All;

    [ObservableProperty] private RegionOption? _selectedRegion;
    [ObservableProperty] private string _devicesMessage = string.Empty;
    [ObservableProperty] private bool _hasPairing;
    [ObservableProperty] private string _pairingCode = string.Empty;
    [ObservableProperty] private string _pairingExpiryText = string.Empty;
    [ObservableProperty] private Bitmap? _pairingQrCode;

    /// <summary>
    /// Accounts load first and need no I/O. A failure reading the region leaves the selection unset
    /// and _regionSettings null, and the devices still load.
    /// </summary>
    public async Task LoadAsync()
    {
        LoadAccounts();
        try
        {
            // _regionSettings is assigned before SelectedRegion, so the change handler sees the
            // stored code and does not save it straight back.
            _regionSettings = await _regions.GetAsync();
            SelectedRegion = RegionCatalog.Find(_regionSettings.GlobalRegion);
        }
        catch
        {
        }

        await LoadDevicesAsync();
    }

    partial void OnSelectedRegionChanged(RegionOption? value)
    {
        // Returns early on a null selection, before the settings are loaded, and when the
        // selection equals the stored code, such as the value LoadAsync has just restored.
        if (value is null || _regionSettings is null || string.Equals(value.Code, _regionSettings.GlobalRegion, StringComparison.OrdinalIgnoreCase)) return;
        // The record copy changes only GlobalRegion and keeps every other setting.
        _regionSettings = _regionSettings with { GlobalRegion = value.Code };
        _ = _regions.SaveAsync(_regionSettings);
    }

    [RelayCommand]
    private void OpenLocalGames() =>
        _shell.ShowPage(new LocalGamesPageViewModel(_localGames, () => _shell.ActivateNavigation(NavigationKey.Settings), _shell.RefreshAsync));

    [RelayCommand]
    private void OpenDiagnostics()
    {
        var window = new DiagnosticsWindow(_diagnostics);
        // When the desktop lifetime has a main window, the diagnostics open modally over it;
        // otherwise they open as a free window.
        var owner = (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is null) window.Show();
        else _ = window.ShowDialog(owner);
    }

    [RelayCommand]
    private async Task PairDeviceAsync()
    {
        try
        {
            // A failure anywhere below, including the QR rendering, keeps the previous pairing
            // fields and shows the error in DevicesMessage.
            var pairing = await _backend.StartCompanionPairingAsync();
            PairingCode = pairing.Code;
            // The expiry is shown as a short local time in the UI culture.
            PairingExpiryText = L.Format("Settings.PairingExpires", pairing.ExpiresAt.ToLocalTime().ToString("t", L.Culture));
            using var generator = new QRCodeGenerator();
            // The QR encodes the pairing code itself with error correction level Q, and the PNG is
            // drawn at 8 pixels per module.
            using var data = generator.CreateQrCode(pairing.Code, QRCodeGenerator.ECCLevel.Q);
            using var png = new MemoryStream(new PngByteQRCode(data).GetGraphic(8));
            PairingQrCode = new Bitmap(png);
            HasPairing = true;
        }
        catch (Exception error)
        {
            DevicesMessage = L.Format("Settings.PairingFailed", error.Message);
        }
    }

    [RelayCommand]
    private Task RefreshDevicesAsync() => LoadDevicesAsync();

    /// <summary>
    /// Rebuilt from the providers' current state; each row keeps the last sign-in message shown.
    /// </summary>
    private void LoadAccounts()
    {
        // Messages are keyed by account id before the rows are cleared, so a rebuild after a
        // sign-in keeps each row's last message.
        var messages = Accounts.ToDictionary(account => account.Id, account => account.Message);
        Accounts.Clear();
        foreach (var provider in _registry.Providers)
        {
            var connector = _connectors.GetValueOrDefault(provider.Info.Id);
            // Steam can always connect because it links through SteamLinkService rather than a
            // connector, and it never gets the terminal route. Other stores need a connector to
            // connect, and they get the terminal route only when that connector supports it.
            var isSteam = string.Equals(provider.Info.Id, "steam", StringComparison.OrdinalIgnoreCase);
            Accounts.Add(new ProviderAccountViewModel(
                provider.Info,
                isSteam || connector is not null,
                !isSteam && connector?.SupportsTerminalFallback == true,
                ConnectAsync,
                ConnectInTerminalAsync) { Message = messages.GetValueOrDefault(provider.Info.Id) ?? string.Empty });
        }
    }

    private async Task LoadDevicesAsync()
    {
        try
        {
            // Devices is cleared only after the fetch succeeds, so a failed refresh leaves the
            // last list on screen next to the error.
            var devices = await _backend.GetDevicesAsync();
            Devices.Clear();
            // The current device comes first, and the rest follow by most recent LastSeenAt.
            foreach (var device in devices.OrderByDescending(device => device.IsCurrent).ThenByDescending(device => device.LastSeenAt))
            {
                Devices.Add(new PairedDeviceViewModel(
                    device.Name,
                    L.Format("Settings.DeviceDetail", device.LastSeenAt.ToLocalTime().ToString("g", L.Culture)),
                    device.IsCurrent,
                    device.IsCurrent ? L.Get("Settings.ThisDevice") : string.Empty));
            }

            DevicesMessage = Devices.Count == 0 ? L.Get("Settings.NoDevices") : string.Empty;
        }
        catch (Exception error)
        {
            DevicesMessage = L.Format("Settings.DevicesFailed", error.Message);
        }
    }

    /// <summary>
    /// Steam links through the backend; the other stores open their sign-in page through the login
    /// prompt and finish with the code or link the user pastes there.
    /// </summary>
    internal async Task ConnectAsync(ProviderAccountViewModel row)
    {
        await RunSignInAsync(row, async () =>
        {
            if (string.Equals(row.Id, "steam", StringComparison.OrdinalIgnoreCase))
            {
                var sync = await _steamLink.LinkAsync();
                // A null result from LinkAsync is reported as an expired link.
                return sync is null ? (false, L.Get("Settings.SteamLinkExpired")) : (sync.Success, sync.Message);
            }

            // A missing connector throws here, and RunSignInAsync catches it and shows the
            // exception's message on the row.
            var connector = _connectors[row.Id];
            var start = await connector.BeginConnectAsync();
            if (!start.Success || start.AuthorizationUrl is null)
            {
                return (false, Describe(start.Message, start.Error));
            }

            var code = await _prompt.PromptAsync(new ProviderLoginPrompt(row.Name, start.Message, start.AuthorizationUrl));
            // A blank or cancelled prompt ends as a failure with the cancelled message, and
            // CompleteConnectAsync is not called.
            if (string.IsNullOrWhiteSpace(code))
            {
                return (false, L.Get("Settings.ConnectCancelled"));
            }

            var result = await connector.CompleteConnectAsync(code.Trim());
            return (result.Success, Describe(result.Message, result.Error));
        });
    }

    private Task ConnectInTerminalAsync(ProviderAccountViewModel row) =>
        RunSignInAsync(row, async () =>
        {
            var result = await _connectors[row.Id].ConnectInTerminalAsync();
            return (result.Success, Describe(result.Message, result.Error));
        });

    /// <summary>
    /// A successful sign-in refreshes the library and then the accounts, whose state it changed.
    /// </summary>
    private async Task RunSignInAsync(ProviderAccountViewModel row, Func<Task<(bool Success, string Message)>> signIn)
    {
        // The connecting text shows until the sign-in returns, and IsBusy is cleared in finally
        // even when the sign-in throws.
        row.IsBusy = true;
        row.Message = L.Get("Settings.Connecting");
        try
        {
            var (success, message) = await signIn();
            // The message is written before LoadAccounts, so the rebuilt row for this account
            // inherits it.
            row.Message = message;
            if (!success) return;
            // The library refresh runs before the rows are rebuilt; if either throws, the row's
            // message is replaced by the error text.
            await _shell.RefreshAsync();
            LoadAccounts();
        }
        catch (Exception error)
        {
            row.Message = error.Message;
        }
        finally
        {
            row.IsBusy = false;
        }
    }

    /// <summary>
    /// When an error is present it is joined to the message with a space. For example, "Failed"
    /// with "timeout" gives "Failed timeout", and an empty message with "timeout" trims to
    /// "timeout".
    /// </summary>
    private static string Describe(string message, string? error) =>
        string.IsNullOrWhiteSpace(error) ? message : (message + " " + error).Trim();
}
