/*
 * Code-behind for the discover page; its constructor only loads the markup.
 */
using Avalonia.Controls;

namespace Dalsavan.Desktop.Views.Discover;

public partial class DiscoverView : UserControl
{
    public DiscoverView() => InitializeComponent();
}
