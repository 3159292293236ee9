/*
 * Builds, in code, the visual tree for one offer card: a bordered vertical stack with a header row
 * (icon, title and subtitle, status badges) and a footer row (current price, struck-through
 * original price, discount and an action button). Nearly every value shown comes from a binding
 * path such as "Title", "PriceText" or "AddToCartCommand", resolved against whatever DataContext
 * the returned control ends up with. The two badge labels instead come from TrExtension keys, and
 * their provided values go through SetText. The service provider passed to BuildOfferCard is used
 * only for those two ProvideValue calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.Views.GameDetails
{
    /// <summary>
    /// XAML view for displaying detailed game information.
    /// </summary>
    public partial class GameDetailsView : UserControl
    {
        private partial class CodeTemplates
        {
            /// <summary>
            /// Each call creates a fresh, independent tree, so the card can be built once per
            /// offer. The result is typed as object, but it is always the outer Border built here.
            /// </summary>
            public static object BuildOfferCard(IServiceProvider serviceProvider)
            {
                var root = new Border
                {
                    Background = new ImmutableSolidColorBrush(4279507495),
                    BorderBrush = new ImmutableSolidColorBrush(4280297530),
                    BorderThickness = new Thickness(1, 1, 1, 1),
                    CornerRadius = new CornerRadius(13, 13, 13, 13),
                    Padding = new Thickness(13, 13, 13, 13)
                };

                // Spacing 10 separates only the two rows added below, the header grid and the
                // footer grid.
                var content = new StackPanel { Spacing = 10 };
                root.Child = content;

                // Header: icon, title and tags
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 9
                };
                content.Children.Add(header);

                var icon = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(8, 8, 8, 8)
                };
                icon.Bind(Border.BackgroundProperty, new Binding("IconBrush"));
                // No column is set here, so the icon stays in column 0 by default.
                header.Children.Add(icon);

                var iconText = new TextBlock
                {
                    FontSize = 7,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(4279243547),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The label is centred inside the 28 by 28 icon, and its colour is fixed rather
                // than bound. It is therefore drawn over whatever IconBrush supplies.
                iconText.Bind(TextBlock.TextProperty, new Binding("IconText"));
                icon.Child = iconText;

                var titlePanel = new StackPanel
                {
                    Spacing = 1,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Without this call the title panel would fall into column 0 and overlap the icon.
                Grid.SetColumn(titlePanel, 1);
                header.Children.Add(titlePanel);

                var title = new TextBlock
                {
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                titlePanel.Children.Add(title);

                var subtitle = new TextBlock { FontSize = 9 };
                subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
                // When HasSubtitle is false, the subtitle is hidden and takes no space, so the
                // title alone is centred vertically.
                subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
                subtitle.Classes.Add("caption");
                titlePanel.Children.Add(subtitle);

                var tagPanel = new StackPanel
                {
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The badges stack vertically in the Auto column. When both visibility bindings
                // are false, the column shrinks to nothing.
                Grid.SetColumn(tagPanel, 2);
                header.Children.Add(tagPanel);

                var historicalLowBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(4281082902)
                };
                historicalLowBadge.Classes.Add("badge");
                // The badge's visibility follows IsHistoricalLow, while its text is fixed by the
                // localization key below.
                historicalLowBadge.Bind(Visual.IsVisibleProperty, new Binding("IsHistoricalLow"));
                tagPanel.Children.Add(historicalLowBadge);

                var historicalLowText = new TextBlock();
                historicalLowBadge.Child = historicalLowText;
                // Goes through SetText because ProvideValue may yield either a binding or a plain
                // value. The service provider is passed on to it.
                SetText(historicalLowText, new TrExtension("Common.HistoricalLow").ProvideValue(serviceProvider));
                historicalLowText.FontSize = 7;
                historicalLowText.Foreground = new ImmutableSolidColorBrush(4294298498);

                var ownedBadge = new Border
                {
                    Background = new ImmutableSolidColorBrush(4280171314)
                };
                ownedBadge.Classes.Add("badge");
                // This badge is independent of the historical-low badge, so both can show at once,
                // one above the other.
                ownedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsOwned"));
                tagPanel.Children.Add(ownedBadge);

                var ownedText = new TextBlock();
                ownedBadge.Child = ownedText;
                SetText(ownedText, new TrExtension("Common.Owned").ProvideValue(serviceProvider));
                ownedText.FontSize = 8;
                ownedText.Foreground = new ImmutableSolidColorBrush(4287427019);

                // Footer: price and add-to-cart button
                var footer = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                content.Children.Add(footer);

                var pricePanel = new StackPanel { Spacing = 1 };
                // No column is set here, so the price panel takes column 0, the star column, and
                // the button sits to its right.
                footer.Children.Add(pricePanel);

                var price = new TextBlock();
                price.Bind(TextBlock.TextProperty, new Binding("PriceText"));
                price.Classes.Add("price");
                price.FontSize = 20;
                pricePanel.Children.Add(price);

                var discountPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6
                };
                pricePanel.Children.Add(discountPanel);

                var originalPrice = new TextBlock();
                originalPrice.Bind(TextBlock.TextProperty, new Binding("OriginalPriceText"));
                // The original price and the discount text share HasDiscount, so they appear and
                // disappear together. When it is false, the horizontal panel stays in the tree but
                // is empty.
                originalPrice.Bind(Visual.IsVisibleProperty, new Binding("HasDiscount"));
                originalPrice.FontSize = 10;
                originalPrice.TextDecorations = TextDecorations.Strikethrough;
                originalPrice.Classes.Add("caption");
                discountPanel.Children.Add(originalPrice);

                var discount = new TextBlock();
                discountPanel.Children.Add(discount);
                discount.Bind(TextBlock.TextProperty, new Binding("DiscountText"));
                discount.Bind(Visual.IsVisibleProperty, new Binding("HasDiscount"));
                discount.FontSize = 10;
                discount.FontWeight = FontWeight.Bold;
                // Here the foreground comes from the resource lookup rather than from a fixed
                // brush. If the resource value changes while the card is shown, the text colour
                // follows it.
                discount.Bind(TextBlock.ForegroundProperty, discount.GetResourceObservable("AccentTwoBrush"));

                var addToCart = new Button();
                footer.Children.Add(addToCart);
                // The column can be set after the button is added to the grid, because Grid reads
                // the attached property during layout.
                Grid.SetColumn(addToCart, 1);
                addToCart.Classes.Add("secondary");
                addToCart.Bind(Button.CommandProperty, new Binding("AddToCartCommand"));
                // The button label is bound data, not a localization key, so the data source
                // decides what the action reads.
                addToCart.Bind(ContentControl.ContentProperty, new Binding("ActionText"));
                addToCart.VerticalAlignment = VerticalAlignment.Bottom;
                addToCart.Padding = new Thickness(12, 7, 12, 7);

                return root;
            }

            private static void SetText(TextBlock target, object value)
            {
                // A BindingBase result is applied as a live binding, so the text can update later.
                if (value is BindingBase binding)
                {
                    target.Bind(TextBlock.TextProperty, binding);
                }
                else
                {
                    // Any other value is shown through its ToString result, and a null value
                    // leaves Text as null.
                    target.Text = value?.ToString();
                }
            }
        }
    }
}
