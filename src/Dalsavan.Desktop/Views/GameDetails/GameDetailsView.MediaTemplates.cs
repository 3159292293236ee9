/*
 * Builds the controls that show a game's media: fixed-size image tiles for a gallery, and trailer
 * cards that layer a cover image, a centered round overlay, a title and a description. Each item
 * template builds a fresh Button, binds its children by property name ("Url", "Cover", "Title",
 * "Description") against the item it is given, and wires the button's click to an instance
 * handler. The two panel factories supply a horizontal stack for gallery rows and a vertical stack
 * with a 9-pixel gap.
 */
using Dalsavan.Desktop.Controls;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PathShape = Avalonia.Controls.Shapes.Path;

namespace Dalsavan.Desktop.Views.GameDetails;

public partial class GameDetailsView
{
    /// <summary>
    /// Each call returns a fresh template whose items bind Url from the item's
    /// DataContext; the item type is left as object, so the binding is resolved by name at runtime.
    /// </summary>
    private IDataTemplate CreateGalleryItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The 236×133 tile is close to 16:9 (236 × 9 / 16 = 132.75). The image is decoded at
            // 472 pixels wide, twice the tile width. UniformToFill covers the whole tile and crops
            // the overflow. The border's ClipToBounds trims that overflow to the 10-pixel rounded
            // corners.
            var button = new Button
            {
                Width = 236,
                Height = 133,
                Margin = new(0, 0, 10, 10),
                Padding = new(0),
                BorderThickness = new(0),
                Background = new SolidColorBrush(Colors.Transparent),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new Border
                {
                    Width = 236,
                    Height = 133,
                    CornerRadius = new(10),
                    ClipToBounds = true,
                    Background = new SolidColorBrush(Color.FromRgb(16, 21, 31)),
                    Child = new RemoteImage
                    {
                        [!RemoteImage.UrlProperty] = new Binding("Url"),
                        DecodeWidth = 472,
                        Stretch = Stretch.UniformToFill,
                    }
                }
            };
            // The handler is an instance method, so a template from one view raises clicks on that
            // same view. That is why this factory is not static, while the panel factories are.
            button.Click += GalleryItem_Click;
            // The button is the template's root. Avalonia gives it the item as its DataContext,
            // which the name-based bindings inside it read from.
            return button;
        });

    /// <summary>
    /// Each time the template is built it makes a new StackPanel, so no two hosts share one panel.
    /// Items are laid out left to right, and only the gallery tiles' right and bottom margins space
    /// them apart.
    /// </summary>
    private static FuncTemplate<Panel?> CreateHorizontalItemsPanel() =>
        new(() => new StackPanel
        {
            Orientation = Orientation.Horizontal
        });

    /// <summary>
    /// Each trailer card is 260 pixels wide and shows a cover, a centered overlay badge, a two-line
    /// title and a caption-styled description.
    /// </summary>
    private IDataTemplate CreateTrailerItemTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            // The button has no Height, so the card grows with its content. A wrapped title adds
            // height, capped at two lines before it is trimmed with an ellipsis.
            var button = new Button
            {
                Width = 260,
                Margin = new(0, 0, 12, 2),
                Padding = new(0),
                BorderThickness = new(0),
                Background = new SolidColorBrush(Colors.Transparent),
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new Border
                        {
                            // The cover box matches the button's 260-pixel width. Its height of
                            // 146 keeps close to 16:9 (260 × 9 / 16 = 146.25). The cover image is
                            // decoded at 520 pixels, twice that width.
                            Width = 260,
                            Height = 146,
                            CornerRadius = new(10),
                            ClipToBounds = true,
                            Background = new SolidColorBrush(Color.FromRgb(16, 21, 31)),
                            Child = new Grid
                            {
                                Children =
                                {
                                    new Border
                                    {
                                        // Grid children share one cell and draw in order. This
                                        // filled border sits behind the cover image, and the round
                                        // overlay is drawn on top of both.
                                        Background = new SolidColorBrush(Color.FromRgb(16, 21, 31))
                                    },
                                    new RemoteImage
                                    {
                                        [!RemoteImage.UrlProperty] = new Binding("Cover"),
                                        DecodeWidth = 520,
                                        Stretch = Stretch.UniformToFill,
                                    },
                                    new Border
                                    {
                                        Width = 46,
                                        Height = 46,
                                        CornerRadius = new(23),
                                        Background = new SolidColorBrush(Color.FromArgb(0xCC, 8, 11, 18)),
                                        BorderBrush = new SolidColorBrush(Color.FromArgb(0x77, 255, 255, 255)),
                                        BorderThickness = new(1),
                                        HorizontalAlignment = HorizontalAlignment.Center,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Child = new PathShape
                                        {
                                            Data = Geometry.Parse("M8 5v14l11-7z"),
                                            Width = 18,
                                            Height = 18,
                                            Stretch = Stretch.Uniform,
                                            Fill = new SolidColorBrush(Colors.White),
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        }
                                    }
                                }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Title"),
                            FontSize = 12,
                            FontWeight = FontWeight.SemiBold,
                            MaxLines = 2,
                            TextWrapping = TextWrapping.Wrap,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Description"),
                            FontSize = 9,
                            Classes = { "caption" },
                        }
                    }
                }
            };
            // Each new card subscribes TrailerItem_Click, just as the gallery tiles use
            // GalleryItem_Click.
            button.Click += TrailerItem_Click;
            return button;
        });

    /// <summary>
    /// StackPanel stacks its children vertically by default. Here only Spacing is set, adding a
    /// 9-pixel gap between items.
    /// </summary>
    private static FuncTemplate<Panel?> CreateStackedItemsPanel() =>
        new(() => new StackPanel
        {
            Spacing = 9
        });
}
