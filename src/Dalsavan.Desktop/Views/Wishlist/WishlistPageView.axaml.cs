/*
 * Opens a wishlist card when its Border is pressed, unless the press began inside a Button or
 * TextBox, so those controls keep their own clicks and typing.
 */
using Dalsavan.Desktop.ViewModels.Wishlist;
using Avalonia.Controls;
using Avalonia.Input;

namespace Dalsavan.Desktop.Views.Wishlist;

public partial class WishlistPageView : UserControl
{
    public WishlistPageView() => InitializeComponent();

    private void OnCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { DataContext: WishlistCardViewModel card }) return;
        var source = e.Source as Control;
        // Climbs the Parent chain from the pressed control; reaching null means no Button or
        // TextBox was hit.
        while (source is not null)
        {
            if (source is Button or TextBox) return;
            source = source.Parent as Control;
        }
        if (card.OpenCommand.CanExecute(null)) card.OpenCommand.Execute(null);
    }
}
