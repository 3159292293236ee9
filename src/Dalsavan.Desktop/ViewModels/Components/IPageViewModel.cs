namespace Dalsavan.Desktop.ViewModels.Components;

/// <summary>A page the shell loads each time it shows it.</summary>
public interface IPageViewModel
{
    Task LoadAsync();
}
