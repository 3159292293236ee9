/*
 * Immutable record of one card's display strings plus the command that opens it.
 */
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.Discover;

public sealed record ReleaseCardViewModel(
    string    Title,
    string    CoverUrl,
    string    ReleaseDateLabel,
    string    PlatformsLabel,
    string    Initials,
    IRelayCommand OpenCommand);
