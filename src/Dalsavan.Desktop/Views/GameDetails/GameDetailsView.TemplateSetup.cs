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
        OwnershipList.ItemTemplate = ItemTemplate(XamlClosure_5.Build_16);
        OwnershipList.ItemsPanel = ItemsPanel(XamlClosure_5.Build_17);
        ScreenshotList.ItemTemplate = CreateGalleryItemTemplate();
        ScreenshotList.ItemsPanel = CreateHorizontalItemsPanel();
        TrailerList.ItemTemplate = CreateTrailerItemTemplate();
        TrailerList.ItemsPanel = CreateHorizontalItemsPanel();
        WebsiteList.ItemTemplate = LinkButtonTemplate;
        WebsiteList.ItemsPanel = ItemsPanel(XamlClosure_5.Build_18);
        LanguageList.ItemTemplate = LabeledRowTemplate;
        LanguageList.ItemsPanel = VerticalItemsPanel;
        AgeRatingList.ItemTemplate = CardTemplate;
        AgeRatingList.ItemsPanel = CardItemsPanel;
        ParentGameHost.ContentTemplate = CreateRelatedGameTemplate();
        AdditionalContentList.ItemTemplate = CreateRelatedGameTemplate();
        AdditionalContentList.ItemsPanel = SecondCardItemsPanel;
        SimilarGamesList.ItemTemplate = CreateRelatedGameTemplate();
        SimilarGamesList.ItemsPanel = CardItemsPanel;
        OfferList.ItemTemplate = ItemTemplate(XamlClosure_5.Build_22);
        OfferList.ItemsPanel = CreateStackedItemsPanel();
        PriceHistoryList.ItemTemplate = ItemTemplate(XamlClosure_5.Build_20);
        PriceHistoryList.ItemsPanel = ItemsPanel(XamlClosure_5.Build_19);
        DataContextChanged += (_, _) =>
        {
            if (DataContext is GameDetailsViewModel viewModel)
                _ = viewModel.LoadAsync();
        };
    }

    private static FuncDataTemplate<object> ItemTemplate(Func<IServiceProvider, object> build) =>
        new((_, _) => (Control)build(null!));

    private static FuncTemplate<Panel?> ItemsPanel(Func<IServiceProvider, object> build) =>
        new(() => (Panel)build(null!));
}
