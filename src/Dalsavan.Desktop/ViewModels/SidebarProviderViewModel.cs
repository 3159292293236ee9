using Avalonia.Media;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;

namespace Dalsavan.Desktop.ViewModels;

/// <summary>One store in the sidebar: its mark, name and whether its account is connected.</summary>
public sealed class SidebarProviderViewModel(ProviderInfo provider)
{
    private static LocalizationService L => LocalizationService.Instance;

    public ProviderInfo Provider { get; } = provider;
    public string DisplayName => Provider.Name;
    public string Initials => ProviderVisuals.ShortName(Provider.Id, Provider.Name);
    public IBrush AccentBrush { get; } = DisplayFormat.Brush(provider.AccentColor, "#7C5CFF");
    public IBrush StatusBrush { get; } = DisplayFormat.Brush(provider.IsAccountLinked ? "#35D6A0" : "#6D768C", "#6D768C");

    public string StatusText => Provider.IsDemo
        ? L.Get("Game.Demo")
        : L.Get(Provider.IsAccountLinked ? "Shell.Provider.Connected" : "Shell.Provider.Disconnected");

    /// <summary>The account name when there is one, else what the provider reported about itself.</summary>
    public string ToolTip => Provider.AccountName ?? Provider.Detail ?? Provider.Name;
}
