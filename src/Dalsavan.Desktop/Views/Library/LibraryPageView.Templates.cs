using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.ViewModels.Library;

namespace Dalsavan.Desktop.Views.Library;

/// <summary>
/// Joins the page built in code to its template builders in PageTemplates: the card, panels,
/// badges, store option and suggestion card.
/// </summary>
public partial class LibraryPageView
{
    private AspectRatioBorder FeaturedHero = null!;

    private IServiceProvider TemplateServices => new RootObjectServices(this);

    private IDataTemplate CreateLibraryCardTemplate() =>
        new FuncDataTemplate<GameCardViewModel>((_, _) => PageTemplates.BuildGameCard(TemplateServices));

    private Panel? CreateStoreBadgesPanel() => (Panel)PageTemplates.BuildFeaturedStoreBadgesPanel(TemplateServices);

    private Control CreateStoreBadge() => (Control)PageTemplates.BuildFeaturedStoreBadge(TemplateServices);

    private Control CreateStoreOption() => (Control)PageTemplates.BuildStoreOption(TemplateServices);

    private Panel? CreateInstalledGamesPanel() => (Panel)PageTemplates.BuildInstalledGamesPanel(TemplateServices);

    private Panel? CreateLibraryGamesPanel() => (Panel)PageTemplates.BuildLibraryGamesPanel(TemplateServices);

    private Panel? CreateSuggestionsPanel() => (Panel)PageTemplates.BuildSuggestionsPanel(TemplateServices);

    private Control CreateSuggestionCard() => (Control)PageTemplates.BuildSuggestionCard(TemplateServices);

    /// <summary>The service provider the builders read their root object (this page) from.</summary>
    private sealed class RootObjectServices(LibraryPageView root) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => root;

        public object IntermediateRootObject => root;

        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
