using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.Components;

/// <summary>One sidebar entry; the badge (e.g. active downloads) changes while the program runs.</summary>
public sealed partial class NavigationItem(NavigationKey key, string title, Geometry icon) : ObservableObject
{
    public NavigationKey Key { get; } = key;
    public string Title { get; } = title;
    public Geometry Icon { get; } = icon;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBadge))]
    public partial string? BadgeText { get; set; }

    public bool HasBadge => !string.IsNullOrEmpty(BadgeText);
}
