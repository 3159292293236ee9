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
        StoreName = provider?.Name ?? ProviderVisuals.FriendlyName(ownership.ProviderId);
        StoreShortName = ProviderVisuals.ShortName(ownership.ProviderId, StoreName);
        StoreBrush = DisplayFormat.Brush(provider?.AccentColor, "#7C5CFF");
        // Where the game is: its folder once installed, else the store account holding it.
        LocationLabel = ownership.IsInstalled && !string.IsNullOrWhiteSpace(ownership.InstallPath)
            ? ownership.InstallPath
            : provider?.AccountName ?? string.Empty;
        StateLabel = ownership.IsDemo
            ? L.Get("Game.Demo")
            : ownership.IsInstalled ? L.Get("Badge.Installed") : L.Get("Filter.InLibrary");
    }

    public GameOwnership Ownership { get; }
    public IBrush StoreBrush { get; }
    public string StoreShortName { get; }
    public string StoreName { get; }
    public string LocationLabel { get; }
    public string StateLabel { get; }
}
