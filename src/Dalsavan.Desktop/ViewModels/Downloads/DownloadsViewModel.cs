using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Dalsavan.Desktop.Services;
using Dalsavan.Desktop.ViewModels.Components;

namespace Dalsavan.Desktop.ViewModels.Downloads;

/// <summary>
/// The Downloads page: DownloadCenter's items, each with the pause, resume and cancel it allows.
/// The shell is taken because every page is built with it; this page does not call it.
/// </summary>
public sealed partial class DownloadsViewModel : ViewModelBase, IPageViewModel
{
    public DownloadsViewModel(DownloadCenter downloads, MainViewModel shell)
    {
        Items = downloads.Items;
        Items.CollectionChanged += (_, _) => IsEmpty = Items.Count == 0;
        IsEmpty = Items.Count == 0;
    }

    public ObservableCollection<DownloadItemViewModel> Items { get; }

    [ObservableProperty] private bool _isEmpty;

    public Task LoadAsync()
    {
        IsEmpty = Items.Count == 0;
        return Task.CompletedTask;
    }
}
