/*
 * Builds the Discover page's two release sections, recent and upcoming, which share the IGDB
 * service and the shell's game opener. LoadAsync loads them one after the other, so the second
 * waits for the first. Each section skips itself once it has loaded.
 */
using Dalsavan.Application.Metadata;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.Components;

namespace Dalsavan.Desktop.ViewModels.Discover;

/// <summary>
/// The Discover page: the release radar's windows, each a row of release cards.
/// </summary>
public sealed class DiscoverViewModel : ViewModelBase, IPageViewModel
{
    public DiscoverViewModel(IIgdbMetadataService igdb, MainViewModel shell)
    {
        var l = LocalizationService.Instance;
        Sections =
        [
            new ReleaseSectionViewModel(igdb, "recent", l.Get("Discover.Recent"), shell.OpenGame),
            new ReleaseSectionViewModel(igdb, "upcoming", l.Get("Discover.Upcoming"), shell.OpenGame)
        ];
    }

    public IReadOnlyList<ReleaseSectionViewModel> Sections { get; }

    public async Task LoadAsync()
    {
        foreach (var section in Sections)
        {
            await section.LoadAsync();
        }
    }
}
