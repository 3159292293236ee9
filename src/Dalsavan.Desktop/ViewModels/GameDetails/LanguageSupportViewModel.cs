using CommunityToolkit.Mvvm.ComponentModel;

namespace Dalsavan.Desktop.ViewModels.GameDetails;

/// <summary>A language-support row: a language plus its combined
/// interface coverage.</summary>
public partial class LanguageSupportViewModel : ObservableObject
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a row always has a non-null language value.
    /// </summary>
    [ObservableProperty] private string _language = string.Empty;
    /// <summary>Combined user interface coverage.</summary>
    [ObservableProperty] private string? _supports;
}
