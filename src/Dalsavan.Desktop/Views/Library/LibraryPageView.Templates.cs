using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.ViewModels.Library;

namespace Dalsavan.Desktop.Views.Library;

/// <summary>
/// Joins the page built in code to the template builders kept from its XAML: the card
/// (PageTemplates.BuildGameCard) and XamlClosure_6's panels, badges, store option and suggestion card.
/// </summary>
public partial class LibraryPageView
{
    private AspectRatioBorder FeaturedHero = null!;

    private IServiceProvider TemplateServices => new RootObjectServices(this);

    private IDataTemplate CreateLibraryCardTemplate() =>
        new FuncDataTemplate<GameCardViewModel>((_, _) => PageTemplates.BuildGameCard(TemplateServices));

    private Panel? CreateStoreBadgesPanel() => (Panel)XamlClosure_6.Build_5(TemplateServices);

    private Control CreateStoreBadge() => (Control)XamlClosure_6.Build_6(TemplateServices);

    private Control CreateStoreOption() => (Control)XamlClosure_6.Build_7(TemplateServices);

    private Panel? CreateInstalledGamesPanel() => (Panel)XamlClosure_6.Build_8(TemplateServices);

    private Panel? CreateLibraryGamesPanel() => (Panel)XamlClosure_6.Build_9(TemplateServices);

    private Panel? CreateSuggestionsPanel() => (Panel)XamlClosure_6.Build_10(TemplateServices);

    private Control CreateSuggestionCard() => (Control)XamlClosure_6.Build_11(TemplateServices);

    private static partial class PageTemplates
    {
        public static object BuildStoreBadgePanel(IServiceProvider services) => XamlClosure_6.Build_3(services);

        public static object BuildStoreBadge(IServiceProvider services) => XamlClosure_6.Build_4(services);
    }

    /// <summary>The service provider the builders read their root object (this page) from.</summary>
    private sealed class RootObjectServices(LibraryPageView root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;

        public object IntermediateRootObject => root;

        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
