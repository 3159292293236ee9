using CommunityToolkit.Mvvm.ComponentModel;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>
/// The full-screen gallery: one image at a time, stepping round the list in both directions.
/// </summary>
public sealed partial class GalleryViewModel : ViewModelBase
{
    private readonly IReadOnlyList<string> _images;
    private readonly string _gameTitle;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current), nameof(Counter))]
    private int _position;

    /// <param name="index">The first image shown, as the page numbers its screenshots (from 1).</param>
    public GalleryViewModel(IReadOnlyList<string> images, int index, string gameTitle)
    {
        _images = images;
        _gameTitle = gameTitle;
        _position = images.Count == 0 ? 0 : Math.Clamp(index - 1, 0, images.Count - 1);
    }

    public string? Current => _images.Count == 0 ? null : _images[Position];

    public string Counter => LocalizationService.Instance.Format("Gallery.Counter", _gameTitle, Position + 1, _images.Count);

    public string Mode => LocalizationService.Instance.Get("Game.Screenshots");

    public bool HasMultiple => _images.Count > 1;

    public void Previous() => Step(-1);

    public void Next() => Step(1);

    private void Step(int delta)
    {
        if (_images.Count > 1)
            Position = (Position + delta + _images.Count) % _images.Count;
    }
}
