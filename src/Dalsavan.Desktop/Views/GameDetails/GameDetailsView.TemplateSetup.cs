/*
 * Attaches every list and host on the game details page to item templates and panels built in
 * code, and starts the view model's loading whenever one arrives as DataContext. The two helpers
 * adapt CodeTemplates builder delegates to Avalonia template types: each call to a builder makes a
 * fresh control, and the result is cast to the needed type.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Dalsavan.Desktop.ViewModels.GameDetails;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GameDetailsView : UserControl
{
    /// <summary>
    /// Joins the page's lists to the templates and panels built in code, and starts the page's
    /// loading once it has its view model.
    /// </summary>
    private void UseCodeTemplates()
    {
        OwnershipList.ItemTemplate = ItemTemplate(CodeTemplates.BuildOwnershipCard);
        OwnershipList.ItemsPanel = ItemsPanel(CodeTemplates.BuildOwnershipPanel);
        ScreenshotList.ItemTemplate = CreateGalleryItemTemplate();
        ScreenshotList.ItemsPanel = CreateHorizontalItemsPanel();
        TrailerList.ItemTemplate = CreateTrailerItemTemplate();
        TrailerList.ItemsPanel = CreateHorizontalItemsPanel();
        WebsiteList.ItemTemplate = LinkButtonTemplate;
        WebsiteList.ItemsPanel = ItemsPanel(CodeTemplates.BuildWebsitePanel);
        LanguageList.ItemTemplate = LabeledRowTemplate;
        LanguageList.ItemsPanel = VerticalItemsPanel;
        AgeRatingList.ItemTemplate = CardTemplate;
        AgeRatingList.ItemsPanel = CardItemsPanel;
        ParentGameHost.ContentTemplate = CreateRelatedGameTemplate();
        AdditionalContentList.ItemTemplate = CreateRelatedGameTemplate();
        AdditionalContentList.ItemsPanel = SecondCardItemsPanel;
        SimilarGamesList.ItemTemplate = CreateRelatedGameTemplate();
        SimilarGamesList.ItemsPanel = CardItemsPanel;
        OfferList.ItemTemplate = ItemTemplate(CodeTemplates.BuildOfferCard);
        OfferList.ItemsPanel = CreateStackedItemsPanel();
        PriceHistoryList.ItemTemplate = ItemTemplate(CodeTemplates.BuildPriceHistoryRow);
        PriceHistoryList.ItemsPanel = ItemsPanel(CodeTemplates.BuildPriceHistoryPanel);
        // This runs on every DataContext change, so each new GameDetailsViewModel starts its own
        // LoadAsync. The task is not awaited, so the handler returns at once.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is GameDetailsViewModel viewModel)
                _ = viewModel.LoadAsync();
        };
    }

    /// <summary>
    /// The builder is called with a null service provider, so it must not use it. Its result must
    /// be a Control, or the cast throws.
    /// </summary>
    private static FuncDataTemplate<object> ItemTemplate(Func<IServiceProvider, object> build) =>
        new((_, _) => (Control)build(null!));

    private static FuncTemplate<Panel?> ItemsPanel(Func<IServiceProvider, object> build) =>
        new(() => (Panel)build(null!));
}
