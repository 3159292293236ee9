using Dalsavan.Domain;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>An age rating with its organization and an optional cover image.</summary>
public partial class AgeRatingViewModel : ObservableObject
{
    [ObservableProperty] private string? _coverUrl;
    /// <summary>
    /// Only null counts as no cover; an empty string still reports a cover.
    /// </summary>
    public bool HasCover => CoverUrl is not null;
    [ObservableProperty] private string _rating = string.Empty;
    [ObservableProperty] private string? _organization;
}
