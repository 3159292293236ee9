namespace Dalsavan.Desktop.Views.Downloads;

/// <summary>
/// The choice in <see cref="DownloadsExitWindow"/>. Stay is first, so closing the window without
/// a button (the default value) keeps the program running.
/// </summary>
public enum DownloadsExitAction
{
    Stay,
    Pause,
    Cancel,
}
