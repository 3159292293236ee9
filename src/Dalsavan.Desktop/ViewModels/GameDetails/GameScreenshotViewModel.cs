using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A single artwork / screenshot thumbnail.</summary>
public partial class GameScreenshotViewModel : ObservableObject
{
    public GameScreenshotViewModel(int index, string url)
    {
        Index = index;
        Url = url;
    }

    /// <summary>The screenshot's number on the page, counted from 1.</summary>
    public int Index { get; }

    /// <summary>
    /// Defaults to an empty string, not null, so bindings never receive a null URL.
    /// </summary>
    [ObservableProperty] private string _url = string.Empty;
}
