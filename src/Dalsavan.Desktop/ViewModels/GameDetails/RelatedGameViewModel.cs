using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// Tile for a related game shown on the game details page.
/// </summary>
/// <param name="Title">Display name.</param>
/// <param name="CoverUrl">Cover image URL, or null.</param>
/// <param name="YearLabel">Year label, or null.</param>
/// <param name="TypeLabel">Type label, or null.</param>
/// <param name="IsOwned">Whether the game is owned.</param>
/// <param name="IsInstalled">Whether the game is installed.</param>
/// <param name="OpenCommand">Opens the target game.</param>
public sealed record RelatedGameViewModel(
    string Title,
    string? CoverUrl,
    string? YearLabel,
    string? TypeLabel,
    bool IsOwned,
    bool IsInstalled,
    IRelayCommand OpenCommand);
