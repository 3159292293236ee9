/*
 * Builds in code the templates GameDetailsView uses for related games: a vertical panel with 9
 * units between entries, and a fixed-width button card for each RelatedGameViewModel. Every card
 * has the same layout and takes all its data from bindings to the item: OpenCommand, CoverUrl,
 * Title, TypeLabel, YearLabel, IsInstalled and IsOwned. That is why one template serves every
 * related game. Badge text comes from localization keys through SetLocalizedText.
 */
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Dalsavan.Desktop.Views.GameDetails
{
    public partial class GameDetailsView : UserControl
    {
        private static IDataTemplate CreateRelatedGameTemplate()
        {
            // The template ignores both the item and the name scope; the card's bindings reach the
            // item through the inherited data context.
            return new FuncDataTemplate<RelatedGameViewModel>((_, _) => BuildRelatedGameCard());
        }

        private static ITemplate<Panel?> CreateRelatedGamesPanelTemplate()
        {
            return new FuncTemplate<Panel?>(() =>
            {
                var panel = new StackPanel();
                // Spacing is set at Template priority, so a local value set on the panel takes
                // precedence over it.
                panel.SetValue(StackPanel.SpacingProperty, 9d, BindingPriority.Template);
                return panel;
            });
        }

        private static Control BuildRelatedGameCard()
        {
            var card = new Button
            {
                Width = 168,
                Margin = new Thickness(0, 0, 14, 14)
            };
            card.Classes.Add("gamecard");
            card.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            var content = new StackPanel
            {
                Spacing = 7
            };
            card.Content = content;

            // The image is decoded at 336 pixels wide, which is twice the 168-unit card width.
            var cover = new RemoteImage
            {
                DecodeWidth = 336,
                Stretch = Stretch.UniformToFill
            };
            cover.Bind(RemoteImage.UrlProperty, new Binding("CoverUrl"));

            // The border fixes the cover box at 168 by 224 and clips the stretched image to its
            // rounded corners.
            content.Children.Add(new Border
            {
                Width = 168,
                Height = 224,
                CornerRadius = new CornerRadius(10),
                ClipToBounds = true,
                Background = new ImmutableSolidColorBrush(0xFF151A27u),
                Child = cover
            });

            // Long titles wrap to at most two lines and are then cut with an ellipsis.
            var title = new TextBlock
            {
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            content.Children.Add(title);

            var firstCaption = new TextBlock
            {
                FontSize = 9
            };
            firstCaption.Classes.Add("caption");
            firstCaption.Bind(TextBlock.TextProperty, new Binding("TypeLabel"));
            content.Children.Add(firstCaption);

            var secondCaption = new TextBlock
            {
                FontSize = 9
            };
            secondCaption.Classes.Add("caption");
            secondCaption.Bind(TextBlock.TextProperty, new Binding("YearLabel"));
            content.Children.Add(secondCaption);

            var badges = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            content.Children.Add(badges);

            // Each badge is visible only while its bound flag is true, and its three uint values
            // are the background, border and text colours in that order.
            badges.Children.Add(BuildBadge(
                "IsInstalled",
                "Badge.Installed",
                0xDD0A221Au,
                0x5535D6A0u,
                0xFFB7F5DFu));

            badges.Children.Add(BuildBadge(
                "IsOwned",
                "Filter.InLibrary",
                0xDD16243Au,
                0x554B79B8u,
                0xFFCFE1FFu));

            return card;
        }

        private static Border BuildBadge(string visibilityPath, string textKey, uint background, uint borderBrush, uint foreground)
        {
            var text = new TextBlock
            {
                FontSize = 8,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(foreground)
            };
            SetLocalizedText(text, textKey);

            var badge = new Border
            {
                Background = new ImmutableSolidColorBrush(background),
                BorderBrush = new ImmutableSolidColorBrush(borderBrush),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(5, 2, 5, 2),
                Child = text
            };
            badge.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return badge;
        }

        private static void SetLocalizedText(TextBlock textBlock, string key)
        {
            // The extension may return a binding or a plain string. A binding is attached to Text,
            // a string is set once, and any other result leaves Text null.
            object value = new TrExtension(key).ProvideValue(null!);
            if (value is BindingBase binding)
            {
                textBlock.Bind(TextBlock.TextProperty, binding);
            }
            else
            {
                textBlock.Text = value as string;
            }
        }
    }
}
