using Avalonia.Media;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// One store that owns the game, as the header's store card (GameDetailsView
/// CodeTemplates.BuildOwnershipCard) shows it: the store's colour and short mark, its name, where
/// the game is and its state.
/// </summary>
public sealed class OwnershipViewModel
{
    public OwnershipViewModel(GameOwnership ownership, IReadOnlyDictionary<string, ProviderInfo> providers)
    {
        var L = LocalizationService.Instance;
        var provider = providers.GetValueOrDefault(ownership.ProviderId);
        Ownership = ownership;
        TitleMark = provider?.Name ?? ProviderVisuals.FriendlyName(ownership.ProviderId);
        AccentShort = ProviderVisuals.ShortName(ownership.ProviderId, TitleMark);
        AccentBrushSoft = DisplayFormat.Brush(provider?.AccentColor, "#7C5CFF");
        // Where the game is: its folder once installed, else the store account holding it.
        MainNavigationSource = ownership.IsInstalled && !string.IsNullOrWhiteSpace(ownership.InstallPath)
            ? ownership.InstallPath
            : provider?.AccountName ?? string.Empty;
        LevelLabel = ownership.IsDemo
            ? L.Get("Game.Demo")
            : ownership.IsInstalled ? L.Get("Badge.Installed") : L.Get("Filter.InLibrary");
    }

    public GameOwnership Ownership { get; }
    public IBrush AccentBrushSoft { get; }
    public string AccentShort { get; }
    public string TitleMark { get; }
    public string MainNavigationSource { get; }
    public string LevelLabel { get; }
}
