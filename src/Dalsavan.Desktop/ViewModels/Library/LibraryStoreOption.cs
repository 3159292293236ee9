/*
 * A store choice whose Key and Label stay fixed while IsSelected raises change notifications;
 * ToString returns Label wherever the object is printed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.Library;

public sealed partial class LibraryStoreOption : ObservableObject
{
    public LibraryStoreOption(string key, string label, bool isSelected)
    {
        Key = key;
        Label = label;
        IsSelected = isSelected;
    }

    public string Key { get; }

    public string Label { get; }

    [ObservableProperty]
    private bool _isSelected;

    public override string ToString() => Label;
}
