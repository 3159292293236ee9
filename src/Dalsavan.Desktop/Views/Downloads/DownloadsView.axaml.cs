/*
 * Code-behind for the downloads page; its constructor only loads the markup.
 */
using Avalonia.Controls;

namespace Dalsavan.Desktop.Views.Downloads;

public partial class DownloadsView : UserControl
{
    public DownloadsView() => InitializeComponent();
}
