using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Dalsavan.Desktop.Localization;

/// <summary>
/// <c>{loc:Tr Key}</c>: a one-way binding to <see cref="LocalizationService"/>'s indexer, so the
/// text follows the service. Needs no service provider (callers pass null).
/// </summary>
public sealed class TrExtension : MarkupExtension
{
    public TrExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizationService.Instance, Mode = BindingMode.OneWay };
}
