using Avalonia.Controls;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GameDetailsView : UserControl
{
}
