/*
 * Avalonia data template that maps a view model to a view by naming convention and creates the
 * view with its parameterless constructor. Match and Build share ResolveView, which searches only
 * the view model's own assembly. Example: Dalsavan.Desktop.ViewModels.Deals.DealsViewModel becomes
 * Dalsavan.Desktop.Views.Deals.DealsView, then DealsPageView. A type lacking ".ViewModels." or the
 * "ViewModel" suffix matches nothing.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Dalsavan.Desktop;

/// <summary>
/// Finds the view of a view model by name: <c>ViewModels.X.FooViewModel</c> →
/// <c>Views.X.FooView</c>, else <c>Views.X.FooPageView</c>.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param) =>
        param is not null && ResolveView(param.GetType()) is { } viewType
            ? (Control)Activator.CreateInstance(viewType)!
            : null;

    public bool Match(object? data) => data is not null && ResolveView(data.GetType()) is not null;

    private static Type? ResolveView(Type viewModelType)
    {
        var name = viewModelType.FullName;
        if (name is null || !name.Contains(".ViewModels.", StringComparison.Ordinal) || !name.EndsWith("ViewModel", StringComparison.Ordinal))
        {
            return null;
        }

        var baseName = name.Replace(".ViewModels.", ".Views.", StringComparison.Ordinal)[..^"ViewModel".Length];
        var assembly = viewModelType.Assembly;
        return assembly.GetType(baseName + "View") ?? assembly.GetType(baseName + "PageView");
    }
}
