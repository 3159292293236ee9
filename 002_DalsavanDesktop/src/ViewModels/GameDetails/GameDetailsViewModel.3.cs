using Dalsavan.Application.Games;
using Dalsavan.Domain;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// Implementation details of GameDetailsViewModel.
/// </summary>
public partial class GameDetailsViewModel : ObservableObject
{
    /// <summary>
    /// HasInstallStatus, HasInstallTransfer and the other Has* properties are computed and raise no
    /// change notification of their own, so a view bound to them is not told when the backing value
    /// changes.
    /// </summary>
    public bool HasInstallStatus => InstallPanelLabel is not null;
    [ObservableProperty] private string? _installPanelLabel;
    [ObservableProperty] private string? _installStatus;
    [ObservableProperty] private string? _installTransferLabel;
    public bool HasInstallTransfer => InstallTransferLabel is not null;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private double _installProgress;
    [ObservableProperty] private bool _isInstallProgressIndeterminate;
    [ObservableProperty] private string? _installProgressLabel;
    public IRelayCommand CancelInstallCommand { get; }
    /// <summary>
    /// Uses the partial-property form with a private setter, so only this class can assign it while
    /// bindings still get change notifications.
    /// </summary>
    [ObservableProperty] public partial string? DescriptionSourceLabel { get; private set; }
    public IRelayCommand ToggleStorylineCommand { get; }
    [ObservableProperty] public partial string? StorylineToggleLabel { get; private set; }
    [ObservableProperty] private bool _hasStoryline;
    [ObservableProperty] private string? _storyline;
    [ObservableProperty] private bool _isStorylineExpanded;
    /// <summary>
    /// Collections start empty rather than null, so the Count checks in the Has* properties never
    /// meet a null list.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<WebsiteLinkViewModel> _websites = [];
    public bool HasWebsites => Websites.Count > 0;
    [ObservableProperty] private string? _developerLabel;
    [ObservableProperty] private string? _publisherLabel;
    [ObservableProperty] private string? _platformsText;
    /// <summary>
    /// True when at least one of the listed sections has text; whitespace-only text counts as
    /// absent.
    /// </summary>
    public bool HasRichDetails => HasGenres || HasThemes || HasGameModes || HasPlayerPerspectives
        || HasMultiplayerModes;
    /// <summary>
    /// Null, empty and whitespace-only text all count as having no themes.
    /// </summary>
    public bool HasThemes => !string.IsNullOrWhiteSpace(ThemesText);
    [ObservableProperty] public partial string? ThemesText { get; private set; }
    public bool HasGameModes => !string.IsNullOrWhiteSpace(GameModesText);
    [ObservableProperty] public partial string? GameModesText { get; private set; }
    public bool HasPlayerPerspectives => !string.IsNullOrWhiteSpace(PlayerPerspectivesText);
    [ObservableProperty] public partial string? PlayerPerspectivesText { get; private set; }
    public bool HasMultiplayerModes => !string.IsNullOrWhiteSpace(MultiplayerModesText);
    [ObservableProperty] public partial string? MultiplayerModesText { get; private set; }
    public bool HasLanguages => Languages.Count > 0;
    [ObservableProperty] private IReadOnlyList<LanguageSupportViewModel> _languages = [];
    public bool HasAgeRatings => AgeRatings.Count > 0;
    [ObservableProperty] private IReadOnlyList<AgeRatingViewModel> _ageRatings = [];
    public bool HasScreenshots => Screenshots.Count > 0;
    [ObservableProperty] private IReadOnlyList<GameScreenshotViewModel> _screenshots = [];
    public bool HasVideos => Videos.Count > 0;
    [ObservableProperty] private IReadOnlyList<GameVideoViewModel> _videos = [];
}
