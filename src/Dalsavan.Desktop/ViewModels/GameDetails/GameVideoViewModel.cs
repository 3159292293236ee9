using Dalsavan.Domain.Catalog;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A trailer card: its picture, title and source, and the link it opens.</summary>
public sealed class GameVideoViewModel(GameVideoInfo video)
{
    public string Title => video.Title;
    public string Url => video.Url;
    public string Cover => video.ThumbnailUrl;
    public string Description => video.Source;
}
