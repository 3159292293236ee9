/*
 * Builds, in code, the control trees that the game details view uses as item and panel templates.
 * Each static builder takes an IServiceProvider, creates fresh controls on every call and returns
 * the root as object, so no controls are shared between instances. The card and row builders lay
 * out text in a three-column Grid, with their values bound by path to whatever DataContext they
 * inherit. The panel builders return StackPanels whose orientation or spacing is set at template
 * priority. No fields or other state are shared, so the builders can be called in any order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace Dalsavan.Desktop.Views.GameDetails
{
    public partial class GameDetailsView : UserControl
    {
        private partial class CodeTemplates
        {
            /// <summary>
            /// Builds one card whose bindings resolve against the inherited DataContext:
            /// StoreBrush, StoreShortName, StoreName, LocationLabel and StateLabel. A
            /// missing property leaves that part blank rather than failing the build.
            /// </summary>
            public static object BuildOwnershipCard(IServiceProvider serviceProvider)
            {
                // The card's look is fixed through immutable brushes. Thickness(13, 10, 13, 10)
                // follows left, top, right, bottom order, so the padding is 13 on each side and 10
                // on top and bottom.
                var card = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF141A27),
                    BorderBrush = new ImmutableSolidColorBrush(0xFF20283A),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(13, 10, 13, 10)
                };

                // With Auto,*,Auto the badge and the chip keep their natural widths and the middle
                // column takes what is left, so long text squeezes the middle and never the chip;
                // ColumnSpacing adds an 11-unit gap between each pair of columns.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 11
                };
                // The grid is the card's single child, and every later element goes into the grid
                // rather than the card.
                card.Child = grid;

                var accentBadge = new Border
                {
                    Width = 30,
                    Height = 30,
                    CornerRadius = new CornerRadius(9)
                };
                // The badge sets no fill of its own, so its colour depends entirely on the bound
                // StoreBrush value.
                accentBadge.Bind(Border.BackgroundProperty, new Binding("StoreBrush"));

                // Bold 8-point text is centred inside the 30x30 badge, with a fixed dark
                // foreground drawn over the bound store colour.
                var accentText = new TextBlock
                {
                    FontSize = 8,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFF10131B),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                accentText.Bind(TextBlock.TextProperty, new Binding("StoreShortName"));
                accentBadge.Child = accentText;
                // No column is set on the badge, so it sits in column 0, the left Auto column.
                grid.Children.Add(accentBadge);

                var textPanel = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Column 1 is the star column, so the name and location stack gets all width not
                // taken by the badge and the chip.
                Grid.SetColumn(textPanel, 1);
                grid.Children.Add(textPanel);

                var titleText = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold
                };
                titleText.Bind(TextBlock.TextProperty, new Binding("StoreName"));
                textPanel.Children.Add(titleText);

                var sourceText = new TextBlock
                {
                    FontSize = 10
                };
                // The caption class lets styles that select .caption apply here; the FontSize set
                // locally above outranks any font size such a style sets.
                sourceText.Classes.Add("caption");
                sourceText.Bind(TextBlock.TextProperty, new Binding("LocationLabel"));
                textPanel.Children.Add(sourceText);

                var levelChip = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFF10151F),
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The chip class brings in styles that select .chip, but the Background set
                // locally above takes precedence over any background those styles give.
                levelChip.Classes.Add("chip");
                // Column 2 pins the state chip to the right Auto column.
                Grid.SetColumn(levelChip, 2);
                grid.Children.Add(levelChip);

                var levelText = new TextBlock
                {
                    FontSize = 10,
                    Foreground = new ImmutableSolidColorBrush(0xFFAEB8CB)
                };
                levelText.Bind(TextBlock.TextProperty, new Binding("StateLabel"));
                levelChip.Child = levelText;

                return card;
            }

            /// <summary>
            /// BuildOwnershipPanel and BuildWebsitePanel build identical horizontal panels; changing
            /// one leaves the other's lists unchanged.
            /// </summary>
            public static object BuildOwnershipPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // Template priority ranks above style setters but below local values, so a value
                // the consumer sets directly on the panel still replaces this orientation.
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildWebsitePanel(IServiceProvider serviceProvider)
            {
                // This repeats the ownership panel's setup as a separate instance.
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            public static object BuildPriceHistoryPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // The d suffix makes the value a double, matching the type of the Spacing
                // property; each child is separated by 6 units.
                panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Builds the overlay strip from DateLabel, ShopName and PriceLabel in the inherited
            /// DataContext (a PriceHistoryPointViewModel). The left caption keeps the default
            /// column 0.
            /// </summary>
            public static object BuildPriceHistoryRow(IServiceProvider serviceProvider)
            {
                // This uses the same Auto,*,Auto split as the card, with an 8-unit gap between
                // columns.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 8
                };

                var leftText = new TextBlock
                {
                    FontSize = 9,
                    VerticalAlignment = VerticalAlignment.Center
                };
                leftText.Classes.Add("caption");
                leftText.Bind(TextBlock.TextProperty, new Binding("DateLabel"));
                grid.Children.Add(leftText);

                // Character-ellipsis trimming in the star column cuts a long shop name with an
                // ellipsis, so the price in column 2 keeps its full width.
                var centerText = new TextBlock
                {
                    FontSize = 9,
                    Foreground = new ImmutableSolidColorBrush(0xFFAEB8CB),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center
                };
                centerText.Bind(TextBlock.TextProperty, new Binding("ShopName"));
                Grid.SetColumn(centerText, 1);
                grid.Children.Add(centerText);

                // The price is drawn slightly larger than the other two texts (10 against 9) and
                // in semibold.
                var rightText = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                rightText.Bind(TextBlock.TextProperty, new Binding("PriceLabel"));
                Grid.SetColumn(rightText, 2);
                grid.Children.Add(rightText);

                return grid;
            }

            public static object BuildSpacedPanel(IServiceProvider serviceProvider)
            {
                var panel = new StackPanel();
                // This gives a 10-unit gap between stacked children, set at the same template
                // priority as the other panels.
                panel.SetValue(StackPanel.SpacingProperty, 10d, BindingPriority.Template);
                return panel;
            }
        }
    }
}
