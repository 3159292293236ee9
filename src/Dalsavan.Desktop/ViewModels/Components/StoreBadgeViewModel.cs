using Avalonia.Media;
using Dalsavan.Desktop.Presentation;

namespace Dalsavan.Desktop.ViewModels.Components;

/// <summary>A small store chip on a card: the store's colour, its name as tooltip and a short mark.</summary>
public sealed class StoreBadgeViewModel(string storeId, string displayName, string? accentColor)
{
    public string StoreId { get; } = storeId;
    public string DisplayName { get; } = displayName;
    public IBrush Color { get; } = DisplayFormat.Brush(accentColor, "#7C5CFF");
    public string ShortName { get; } = ProviderVisuals.ShortName(storeId, displayName);
}
