namespace Dalsavan.Desktop.ViewModels.Components;

/// <summary>A page listing games; the shell forwards its search text to it.</summary>
public interface ISearchablePage
{
    void ApplySearch(string text);
}
