/*
 * Code-behind for the deals page; its constructor only loads the markup.
 */
using Avalonia.Controls;

namespace Dalsavan.Desktop.Views.Deals;

public partial class DealsView : UserControl
{
    public DealsView() => InitializeComponent();
}
