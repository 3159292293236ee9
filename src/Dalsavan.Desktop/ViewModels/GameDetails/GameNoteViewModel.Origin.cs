using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A single note or link surfaced to the player.</summary>
public partial class GameNoteViewModel : ObservableObject
{
    public string? Source { get; init; }
    public string? CreatedAt { get; init; }
}
