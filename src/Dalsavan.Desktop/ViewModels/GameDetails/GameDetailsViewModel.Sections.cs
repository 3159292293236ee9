/*
 * Holds the observable state behind the game details page's install panel, storyline block and
 * media and link lists, as CommunityToolkit-generated properties on this part of the view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// Implementation details of GameDetailsViewModel.
/// </summary>
public partial class GameDetailsViewModel : ViewModelBase
{
    /// <summary>
    /// HasInstallStatus and HasInstallTransfer are computed; their change notifications are raised
    /// when the label they read changes (OnInstallPanelLabelChanged, OnInstallTransferLabelChanged).
    /// </summary>
    public bool HasInstallStatus => InstallPanelLabel is not null;
    /// <summary>
    /// HasInstallStatus tests only for null, so an empty label still counts as a status to show.
    /// </summary>
    [ObservableProperty] private string? _installPanelLabel;
    [ObservableProperty] private string? _installStatus;
    [ObservableProperty] private string? _installTransferLabel;
    /// <summary>
    /// Same rule as HasInstallStatus: an empty string yields true and only null yields false.
    /// </summary>
    public bool HasInstallTransfer => InstallTransferLabel is not null;
    [ObservableProperty] private bool _isInstalling;
    [ObservableProperty] private double _installProgress;
    [ObservableProperty] private bool _isInstallProgressIndeterminate;
    [ObservableProperty] private string? _installProgressLabel;
    /// <summary>
    /// Get-only, so each command must be assigned in a constructor of this partial class.
    /// </summary>
    public IRelayCommand CancelInstallCommand { get; }
    public IRelayCommand ToggleStorylineCommand { get; }
    [ObservableProperty] private bool _hasStoryline;
    [ObservableProperty] private string? _storyline;
    [ObservableProperty] private bool _isStorylineExpanded;
    /// <summary>
    /// Each list starts as an empty array rather than null, so bindings see zero items before data
    /// arrives; only replacing a whole list raises a change notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<WebsiteLinkViewModel> _websites = [];
    [ObservableProperty] private IReadOnlyList<LanguageSupportViewModel> _languages = [];
    [ObservableProperty] private IReadOnlyList<AgeRatingViewModel> _ageRatings = [];
    [ObservableProperty] private IReadOnlyList<GameScreenshotViewModel> _screenshots = [];
    [ObservableProperty] private IReadOnlyList<GameVideoViewModel> _videos = [];
}
