using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A single note or link surfaced to the player.</summary>
public partial class GameNoteViewModel : ObservableObject
{
    /// <summary>
    /// All members are init-only, so a note is fixed once built; any change to what is shown means
    /// building a new instance, and no change notifications are raised.
    /// </summary>
    public string Title { get; init; } = string.Empty;
    public string? KindLabel { get; init; }
    public string Content { get; init; } = string.Empty;
    public string? DateLabel { get; init; }
    public bool IsLink { get; init; }
    public bool ShowCollapsedContent { get; init; }
    public bool ShowFullContent { get; init; }
    public bool ShowReadMore { get; init; }
    public string? Source { get; init; }
    public string? CreatedAt { get; init; }
}
