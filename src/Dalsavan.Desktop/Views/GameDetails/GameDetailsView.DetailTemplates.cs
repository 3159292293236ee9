/*
 * Supplies static Avalonia templates that build the controls for the game details lists: link
 * buttons, language rows with support text, and cover cards. Each data template is a factory, so
 * every item gets fresh controls. Bindings are matched by property name against whatever item
 * becomes the DataContext. The panel templates likewise return a new StackPanel or WrapPanel on
 * each call, so items controls never share a panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dalsavan.Desktop.Controls;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GameDetailsView : UserControl
{
    /// <summary>
    /// Templates are static and built by factories, so each list item gets fresh controls while all
    /// views share one template object; bindings resolve against the item's Label and OpenCommand by
    /// name.
    /// </summary>
    private static readonly FuncDataTemplate<object> LinkButtonTemplate = new((_, _) => new Button
    {
        Classes = { "link" },
        [!ContentControl.ContentProperty] = new Binding("Label"),
        [!Button.CommandProperty] = new Binding("OpenCommand"),
        Margin = new Thickness(0, 0, 14, 0)
    });

    /// <summary>
    /// Stacks items vertically with 8 pixels between neighbours; unlike the wrap panels below,
    /// items never sit side by side.
    /// </summary>
    private static readonly FuncTemplate<Panel?> VerticalItemsPanel = new(() => new StackPanel
    {
        Spacing = 8
    });

    /// <summary>
    /// The star column takes whatever width the Auto column leaves, so the Supports text on the
    /// right is always sized to its full length first and Language gets the rest.
    /// </summary>
    private static readonly FuncDataTemplate<object> LabeledRowTemplate = new((_, _) => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        ColumnSpacing = 10,
        Children =
        {
            new TextBlock
            {
                // With no Grid.Column set, this TextBlock stays in column 0.
                [!TextBlock.TextProperty] = new Binding("Language"),
                FontSize = 11
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 1,
                [!TextBlock.TextProperty] = new Binding("Supports"),
                FontSize = 9,
                Foreground = new ImmutableSolidColorBrush(0xFFAEB8CB),
                TextAlignment = TextAlignment.Right
            }
        }
    });

    /// <summary>
    /// Cards flow left to right and start a new row when the available width runs out.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CardItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    });

    /// <summary>
    /// A card's slot is 72 content + 2×8 padding + 2×1 border = 90 pixels wide, plus the 8 pixel
    /// right margin, so each card takes 98 pixels across; margins only on the right and bottom keep
    /// the first row and column flush.
    /// </summary>
    private static readonly FuncDataTemplate<object> CardTemplate = new((_, _) => new Border
    {
        Background = new ImmutableSolidColorBrush(0xFF151A27),
        BorderBrush = new ImmutableSolidColorBrush(0xFF253047),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8),
        Margin = new Thickness(0, 0, 8, 8),
        Child = new StackPanel
        {
            Spacing = 5,
            Width = 72,
            Children =
            {
                new RemoteImage
                {
                    // The image and the 44×44 placeholder bind visibility to HasCover and
                    // !HasCover, so exactly one shows; without a cover the Rating text appears
                    // twice. The image decodes at 88 pixels wide, twice its display width.
                    [!RemoteImage.UrlProperty] = new Binding("CoverUrl"),
                    [!Visual.IsVisibleProperty] = new Binding("HasCover"),
                    Width = 44,
                    Height = 44,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    DecodeWidth = 88,
                    Stretch = Stretch.Uniform
                },
                new Border
                {
                    [!Visual.IsVisibleProperty] = new Binding("!HasCover"),
                    Width = 44,
                    Height = 44,
                    CornerRadius = new CornerRadius(8),
                    Background = new ImmutableSolidColorBrush(0xFF23304A),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Rating"),
                        FontSize = 13,
                        FontWeight = FontWeight.Bold,
                        Foreground = new ImmutableSolidColorBrush(0xFFCFE1FF),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Organization"),
                    FontSize = 9,
                    Foreground = new ImmutableSolidColorBrush(0xFFAEB8CB),
                    HorizontalAlignment = HorizontalAlignment.Center
                },
                new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("Rating"),
                    FontSize = 10,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center
                }
            }
        }
    });

    /// <summary>
    /// Same horizontal wrap layout as CardItemsPanel, built as a new WrapPanel on each call.
    /// </summary>
    private static readonly FuncTemplate<Panel?> SecondCardItemsPanel = new(() => new WrapPanel
    {
        Orientation = Orientation.Horizontal
    });
}
