/*
 * Pairs a display label with the async command that opens that website.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A single provider website link.</summary>
public partial class WebsiteLinkViewModel : ObservableObject
{
    [ObservableProperty] private string _label = string.Empty;
    /// <summary>
    /// Starts null despite the non-null type until assigned.
    /// </summary>
    [ObservableProperty] private IAsyncRelayCommand _openCommand = null!;
}
