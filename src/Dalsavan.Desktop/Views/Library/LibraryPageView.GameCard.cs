/*
 * Builds in code the visual tree for one game card in the library: a 186-wide grid that holds a
 * full-card button and a round play button laid over the cover area. Each displayed value is bound
 * to the card's data context through property paths such as Title, CoverUrl, Stores and
 * PlayCommand, so the data context must expose those members. Localized text goes through
 * SetLocalized, which uses the same service provider that the template receives. The root
 * LibraryPageView is taken from that provider so that pointer enter and exit on the card reach its
 * handlers. Store badges come from BuildStoreBadgePanel and BuildStoreBadge, which also receive
 * those services.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.Components;
using Path = Avalonia.Controls.Shapes.Path;

namespace Dalsavan.Desktop.Views.Library;

public partial class LibraryPageView : UserControl
{
    private static partial class PageTemplates
    {
        public static Control BuildGameCard(IServiceProvider services)
        {
            // The provider must supply an IRootObjectProvider whose root is a LibraryPageView;
            // otherwise the null-forgiving access or the cast fails here, before anything is
            // built.
            var root = (LibraryPageView)((IRootObjectProvider)services.GetService(typeof(IRootObjectProvider))!).RootObject;

            // Row 0 is 264 high, the same as coverFrame, so anything placed in row 0 lines up with
            // the cover. Row 1 gets the height left over for the title, subtitle and details.
            var cardRoot = new Grid
            {
                Width = 186,
                Margin = new Thickness(0, 0, 18, 24),
                RowDefinitions = new RowDefinitions("264,*")
            };

            var card = new Button();
            // Spanning both rows makes the whole card one click target for OpenCommand. The play
            // button is added to cardRoot later, so it draws on top and takes clicks over its own
            // area.
            Grid.SetRowSpan(card, 2);
            card.Classes.Add("gamecard");
            card.Bind(Button.CommandProperty, new Binding("OpenCommand"));
            card.PointerEntered += root.OnGameCardPointerEntered;
            card.PointerExited += root.OnGameCardPointerExited;

            var cardContent = new StackPanel { Spacing = 8 };
            card.Content = cardContent;

            // ClipToBounds makes the 15 corner radius clip the cover image and the footer strip,
            // not just the frame's background.
            var coverFrame = new Border
            {
                Width = 186,
                Height = 264,
                CornerRadius = new CornerRadius(15),
                ClipToBounds = true
            };
            // All children share one cell and stack in the order they are added: placeholder
            // brush, initials, remote image, installed badge, footer. Later children draw over
            // earlier ones, so the placeholder and initials lie underneath the image.
            var coverGrid = new Grid();
            coverFrame.Child = coverGrid;

            var placeholderBackground = new Border();
            placeholderBackground.Bind(Border.BackgroundProperty, new Binding("CoverBrush"));
            coverGrid.Children.Add(placeholderBackground);

            var initials = new TextBlock
            {
                FontSize = 46,
                FontWeight = FontWeight.Black,
                Foreground = new ImmutableSolidColorBrush(0x3FFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            initials.Bind(TextBlock.TextProperty, new Binding("CoverInitials"));
            coverGrid.Children.Add(initials);

            // UniformToFill scales the image to cover the whole 186 by 264 frame and crops
            // whatever overflows, so the cover's aspect ratio does not leave gaps.
            var cover = new RemoteImage
            {
                DecodeWidth = 400,
                Stretch = Stretch.UniformToFill
            };
            cover.Bind(RemoteImage.UrlProperty, new Binding("CoverUrl"));
            coverGrid.Children.Add(cover);

            var installedBadge = new Border
            {
                Background = new ImmutableSolidColorBrush(0xDD0A0C12),
                BorderBrush = new ImmutableSolidColorBrush(0x5535D6A0),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(8, 4, 8, 4),
                Margin = new Thickness(9),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };
            // The badge is visible only while IsInstalled is true. It stays in the layout tree
            // either way.
            installedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsInstalled"));
            var installedContent = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5
            };
            installedBadge.Child = installedContent;

            var installedDot = new Ellipse { Width = 5, Height = 5 };
            // A resource observable is used instead of a fixed colour, so the dot follows
            // SuccessBrush when the resource changes, for example on a theme switch.
            installedDot.Bind(Shape.FillProperty, installedDot.GetResourceObservable("SuccessBrush"));
            installedContent.Children.Add(installedDot);

            var installedText = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(0xFFB7F5DF)
            };
            SetLocalized(installedText, TextBlock.TextProperty, "Badge.Installed", services);
            installedContent.Children.Add(installedText);
            coverGrid.Children.Add(installedBadge);

            // Bottom alignment pins the footer to the foot of the 264-high cover instead of
            // letting it stretch over the full image.
            var footer = new Border
            {
                Background = new ImmutableSolidColorBrush(0xCC090B11),
                Padding = new Thickness(9, 7, 9, 7),
                VerticalAlignment = VerticalAlignment.Bottom
            };
            // The store badges get the remaining width, and the score column is only as wide as
            // its text.
            var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            footer.Child = footerGrid;

            // Both factories run for each new panel or item. They pass the same services along, so
            // the badge builders can resolve localized text as well.
            var storeBadges = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildStoreBadgePanel(services)),
                ItemTemplate = new FuncDataTemplate<StoreBadgeViewModel>((_, _) => (Control)BuildStoreBadge(services))
            };
            storeBadges.Bind(ItemsControl.ItemsSourceProperty, new Binding("Stores"));
            footerGrid.Children.Add(storeBadges);

            var score = new TextBlock
            {
                FontSize = 9,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFE7EBF4),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(score, 1);
            score.Bind(TextBlock.TextProperty, new Binding("IgdbScoreText"));
            score.Bind(Visual.IsVisibleProperty, new Binding("HasIgdbScore"));
            // The tooltip gets localized text, while the visible score text comes straight from
            // IgdbScoreText.
            SetLocalized(score, ToolTip.TipProperty, "Library.IgdbScore", services);
            footerGrid.Children.Add(score);
            coverGrid.Children.Add(footer);

            cardContent.Children.Add(coverFrame);

            // One line with character ellipsis keeps long titles inside the fixed 186 width, so
            // every card's text block keeps the same height.
            var title = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            cardContent.Children.Add(title);

            var subtitle = new TextBlock
            {
                FontSize = 10,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Bind(TextBlock.ForegroundProperty, subtitle.GetResourceObservable("TextMutedBrush"));
            cardContent.Children.Add(subtitle);

            // Playtime sits on the left and the status on the right. Playtime is hidden when
            // HasPlaytime is false, and status still stays right-aligned in its Auto column.
            var detailsGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var playtime = new TextBlock { FontSize = 10 };
            playtime.Bind(TextBlock.TextProperty, new Binding("PlaytimeText"));
            playtime.Bind(Visual.IsVisibleProperty, new Binding("HasPlaytime"));
            playtime.Bind(TextBlock.ForegroundProperty, playtime.GetResourceObservable("TextSecondaryBrush"));
            detailsGrid.Children.Add(playtime);

            var status = new TextBlock { FontSize = 10 };
            Grid.SetColumn(status, 1);
            status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
            status.Bind(TextBlock.ForegroundProperty, status.GetResourceObservable("AccentTwoBrush"));
            detailsGrid.Children.Add(status);

            cardContent.Children.Add(detailsGrid);
            // The card must be added before playButton. Reversing the order would draw the card
            // over the play button and hide it.
            cardRoot.Children.Add(card);

            var playButton = new Button
            {
                Width = 34,
                Height = 34,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(17),
                Background = new ImmutableSolidColorBrush(0xFF7C5CFF),
                BorderBrush = new ImmutableSolidColorBrush(0xFF9277FF),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8)
            };
            // In row 0, Right and Top alignment with a margin of 8 put the 34 by 34 button in the
            // top-right corner of the cover.
            Grid.SetRow(playButton, 0);
            playButton.Bind(Button.CommandProperty, new Binding("PlayCommand"));
            playButton.Bind(Visual.IsVisibleProperty, new Binding("CanPlay"));
            SetLocalized(playButton, ToolTip.TipProperty, "Common.PlayNow", services);

            // The path draws a solid triangle scaled into a 14 by 14 box. The 2px translate moves
            // it slightly right within the round button.
            playButton.Content = new Path
            {
                Data = Geometry.Parse("M8 5v14l11-7z"),
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
                Fill = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransform = TransformOperations.Parse("translate(2px, 0)")
            };
            cardRoot.Children.Add(playButton);

            return cardRoot;
        }

        /// <summary>
        /// Handles both kinds of result from TrExtension.ProvideValue: a BindingBase is attached
        /// with Bind, so the property keeps following it, and any other value is stored once with
        /// SetValue.
        /// </summary>
        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
        {
            var value = new TrExtension(key).ProvideValue(services);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
