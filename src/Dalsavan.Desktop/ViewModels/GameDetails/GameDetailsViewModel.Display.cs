/*
 * Derives display flags and joined label strings for the game details view from the view model's
 * collections and labels, each recomputed on every read. The description source caption combines
 * the summary language and source, falling back to a generic store description text.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

public partial class GameDetailsViewModel : ViewModelBase
{
    // ── Exibição ─────────────────────────────────────────────
    public IBrush AccentBrush { get; }
    /// <summary>
    /// A label holding only whitespace counts as absent, not just a null or empty one.
    /// </summary>
    public bool HasGameStatus => !string.IsNullOrWhiteSpace(GameStatusLabel);
    public bool HasGameType => !string.IsNullOrWhiteSpace(GameTypeLabel);

    public bool HasAdditionalContent => AdditionalContent.Count > 0;
    public bool HasParentGame => ParentGame != null;
    public bool HasSimilarGames => SimilarGames.Count > 0;
    public bool HasThemes => Themes.Count > 0;
    public string ThemesText => JoinChipLabels(Themes);
    public bool HasGameModes => GameModes.Count > 0;
    public string GameModesText => JoinChipLabels(GameModes);
    public bool HasPlayerPerspectives => PlayerPerspectives.Count > 0;
    public string PlayerPerspectivesText => JoinChipLabels(PlayerPerspectives);
    /// <summary>
    /// True when any of the four chip sections has items; websites, languages, age ratings and
    /// media are not counted.
    /// </summary>
    public bool HasRichDetails => HasThemes || HasGameModes || HasPlayerPerspectives || HasMultiplayerModes;
    public bool HasWebsites => Websites.Count > 0;
    public bool HasLanguages => Languages.Count > 0;
    public bool HasAgeRatings => AgeRatings.Count > 0;
    public bool HasMultiplayerModes => MultiplayerModes.Count > 0;
    public string MultiplayerModesText => JoinChipLabels(MultiplayerModes);
    public string StorylineToggleLabel => IsStorylineExpanded ? L.Get("Game.CollapseStory") : L.Get("Game.ReadStory");
    public string? DescriptionSourceLabel
    {
        get
        {
            // Only the exact codes pt-BR and en are recognised, so en-US or pt yield null and take
            // the fallback below.
            var languageLabel = SummaryLanguage switch
            {
                "pt-BR" => L.Get("Game.PortugueseBrazil"),
                "en" => L.Get("Game.English"),
                _ => null,
            };

            if (languageLabel == null)
                return SummarySource ?? L.Get("Common.StoreDescription");

            // With language en and source X, the result is the English label, a bullet, then X.
            return SummarySource is null
                ? languageLabel
                : $"{languageLabel} • {SummarySource}";
        }
    }
    public bool HasScreenshots => Screenshots.Count > 0;
    public bool HasVideos => Videos.Count > 0;
}
