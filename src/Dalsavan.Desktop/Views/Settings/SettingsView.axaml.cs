/*
 * Code-behind for the settings view; the constructor only loads its markup.
 */
using Avalonia.Controls;

namespace Dalsavan.Desktop.Views.Settings;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
