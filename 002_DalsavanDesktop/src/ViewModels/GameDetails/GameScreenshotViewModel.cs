using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A single artwork / screenshot thumbnail.</summary>
public partial class GameScreenshotViewModel : ObservableObject
{
    /// <summary>
    /// Defaults to an empty string, not null, so bindings never receive a null URL.
    /// </summary>
    [ObservableProperty] private string _url = string.Empty;
}
