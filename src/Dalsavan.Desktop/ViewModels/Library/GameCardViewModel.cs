/*
 * Builds every text, brush and badge of one library card from a game once, at construction, and
 * wraps the page's open, play and prefetch callbacks as commands bound to that game. Values come
 * from the game's metadata with fallbacks, so labels end up empty rather than null. The only state
 * that changes afterwards is the flag that limits prefetching to one call per card.
 */
using System.Windows.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Application.Providers;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.Presentation;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.Library;

/// <summary>One game of the Library page: its card and the source of its featured slide.</summary>
public sealed class GameCardViewModel
{
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>
    /// Set on the first prefetch and never cleared.
    /// </summary>
    private bool _prefetched;

    /// <param name="game">The game as shown (metadata overlay already applied).</param>
    /// <param name="providers">The snapshot's providers by id, for the store badges.</param>
    public GameCardViewModel(
        Game game,
        IReadOnlyDictionary<string, ProviderInfo> providers,
        Action<Game> open,
        Func<Game, Task> play,
        Func<Game, Task> prefetch)
    {
        Game = game;
        var metadata = game.Metadata;
        Title = game.Title;
        Summary = metadata.Summary ?? string.Empty;
        // The hero image falls back to the first screenshot, then to the cover; it stays null when
        // all three are missing.
        HeroUrl = metadata.HeroUrl ?? metadata.Screenshots.FirstOrDefault() ?? metadata.CoverUrl;
        CoverUrl = metadata.CoverUrl;
        CoverBrush = DisplayFormat.CoverGradient(game.AccentColor);
        HeroBrush = DisplayFormat.HeroGradient(game.AccentColor);
        CoverInitials = DisplayFormat.Initials(game.Title);
        // An explicit release year wins over the year of the release date; with neither, the label
        // is empty.
        ReleaseYearLabel = (metadata.ReleaseYear ?? metadata.ReleaseDate?.Year)?.ToString() ?? string.Empty;
        // MetaLabel takes the critic score or else the Metacritic score, while IgdbScoreText uses
        // the critic score only, so a game with just a Metacritic score shows MetaLabel but has no
        // IGDB score.
        var critic = metadata.CriticScore ?? metadata.MetacriticScore;
        MetaLabel = critic?.ToString("0") ?? string.Empty;
        HltbLabel = DisplayFormat.Hours(metadata.HltbMainHours);
        IgdbScoreText = metadata.CriticScore?.ToString("0") ?? string.Empty;
        // The subtitle falls back from developer to first genre to the year label, which may
        // itself be empty.
        Subtitle = metadata.Developer ?? metadata.Genres.FirstOrDefault() ?? ReleaseYearLabel;
        Genre = metadata.Genres.FirstOrDefault();
        // Ids are deduplicated ordinally, so two ownerships on the same store give one badge; an
        // id missing from the providers gets a friendly name and no accent.
        Stores = game.Ownerships
            .Select(ownership => ownership.ProviderId)
            .Distinct(StringComparer.Ordinal)
            .Select(id => providers.TryGetValue(id, out var provider)
                ? new StoreBadgeViewModel(id, provider.Name, provider.AccentColor)
                : new StoreBadgeViewModel(id, ProviderVisuals.FriendlyName(id), null))
            .ToArray();
        IsInstalled = game.IsInstalled;

        // Playtime is summed over all ownerships in ticks: 90 minutes on one store and 30 on
        // another give 2 hours.
        var playtime = TimeSpan.FromTicks(game.Ownerships.Sum(ownership => ownership.Playtime.Ticks));
        HasPlaytime = playtime > TimeSpan.Zero;
        PlaytimeText = HasPlaytime ? L.Format("Library.Playtime", DisplayFormat.Hours(playtime.TotalHours)) : string.Empty;
        // When no last-played time is found, the status text stays empty.
        var lastPlayed = game.Ownerships.Max(ownership => ownership.LastPlayed);
        StatusText = lastPlayed is { } played
            ? L.Format("Library.LastPlayed", played.ToLocalTime().ToString("d", L.Culture))
            : string.Empty;

        OpenCommand = new RelayCommand(() => open(game));
        PlayCommand = new AsyncRelayCommand(() => play(game));
        // Hovering again over the same card does not fetch again.
        PrefetchCommand = new AsyncRelayCommand(async () =>
        {
            if (_prefetched)
            {
                return;
            }

            // The flag is set before awaiting, so a second hover while the fetch runs returns at
            // once, and a failed fetch is not retried from this card.
            _prefetched = true;
            await prefetch(game);
        });
    }

    public Game Game { get; }
    public string Title { get; }
    public string Summary { get; }
    public string? HeroUrl { get; }
    public string? CoverUrl { get; }
    public IBrush CoverBrush { get; }
    public IBrush HeroBrush { get; }
    public string CoverInitials { get; }
    public IReadOnlyList<StoreBadgeViewModel> Stores { get; }
    public string ReleaseYearLabel { get; }
    public string MetaLabel { get; }
    public string HltbLabel { get; }
    public string? Genre { get; }
    public bool IsInstalled { get; }

    public string Subtitle { get; }
    public string IgdbScoreText { get; }
    public bool HasIgdbScore => IgdbScoreText.Length > 0;
    public string PlaytimeText { get; }
    public bool HasPlaytime { get; }
    public string StatusText { get; }

    /// <summary>Only an installed game has a play button.</summary>
    public bool CanPlay => IsInstalled;

    public IRelayCommand OpenCommand { get; }
    public IAsyncRelayCommand PlayCommand { get; }
    public ICommand PrefetchCommand { get; }
}
