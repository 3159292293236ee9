/*
 * Holds one store account row for the Settings page. It keeps a fixed snapshot of the provider's
 * id, name, accent brush and status text, plus two commands that hand this row back to callbacks
 * supplied by its owner. IsBusy and Message are the only values that change after construction,
 * and the owner sets them while a sign-in runs.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;

namespace Dalsavan.Desktop.ViewModels.Settings;

/// <summary>
/// One store account on the Settings page: its state, account name and the sign-in actions its
/// connector offers.
/// </summary>
public sealed partial class ProviderAccountViewModel : ObservableObject
{
    public ProviderAccountViewModel(
        ProviderInfo info,
        bool canConnect,
        bool canUseTerminal,
        Func<ProviderAccountViewModel, Task> connect,
        Func<ProviderAccountViewModel, Task> connectInTerminal)
    {
        var l = LocalizationService.Instance;
        Id = info.Id;
        Name = info.Name;
        AccentBrush = DisplayFormat.Brush(info.AccentColor, "#7C5CFF");
        // A linked account with a blank name gets the plain connected text, and a linked account
        // with a name gets the variant that includes the name.
        StatusText = info.IsAccountLinked
            ? (string.IsNullOrWhiteSpace(info.AccountName) ? l.Get("Settings.Connected") : l.Format("Settings.ConnectedAs", info.AccountName))
            : l.Get("Settings.NotConnected");
        CanConnect = canConnect;
        CanUseTerminal = canUseTerminal;
        // Both commands pass this row to their callback, so one pair of owner methods serves every
        // row on the page.
        ConnectCommand = new AsyncRelayCommand(() => connect(this));
        TerminalCommand = new AsyncRelayCommand(() => connectInTerminal(this));
    }

    public string Id { get; }
    public string Name { get; }
    public IBrush AccentBrush { get; }
    public string StatusText { get; }
    public bool CanConnect { get; }
    public bool CanUseTerminal { get; }
    public IAsyncRelayCommand ConnectCommand { get; }
    public IAsyncRelayCommand TerminalCommand { get; }

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string _message = string.Empty;

    /// <summary>
    /// Any non-empty message counts, including whitespace.
    /// </summary>
    public bool HasMessage => Message.Length > 0;
}
