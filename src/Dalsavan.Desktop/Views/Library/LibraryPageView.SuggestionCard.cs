/*
 * Builds, in code, the control tree for one game-suggestion card on the library page: a bordered
 * stack holding a heading, a cover, a title and an open button. Each dynamic value is bound by
 * property name through BindPath, so it resolves against whatever DataContext the card receives.
 * The names are taken from GameSuggestionViewModel. The card's own visibility follows
 * IsSlotVisible, while the heading, title and button follow IsRevealed. The cover has no
 * visibility binding, so it shows whenever the card does.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.Library;

namespace Dalsavan.Desktop.Views.Library;

public partial class LibraryPageView : UserControl
{
    private static partial class PageTemplates
    {
        /// <summary>
        /// Creates a new, unattached tree on each call. The services argument is used only to
        /// resolve the localized caption of the open button.
        /// </summary>
        public static object BuildSuggestionCard(IServiceProvider? services)
        {
            var card = new Border
            {
                Background = new ImmutableSolidColorBrush(4279507753u),
                BorderBrush = new ImmutableSolidColorBrush(4280955718u),
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(14.0),
                Padding = new Thickness(14.0),
                Margin = new Thickness(6.0)
            };
            // Hiding the card through IsSlotVisible also hides every child, whatever their own
            // IsRevealed bindings say.
            BindPath(card, Visual.IsVisibleProperty, nameof(GameSuggestionViewModel.IsSlotVisible));

            var stack = new StackPanel { Spacing = 9.0 };
            card.Child = stack;

            var heading = new TextBlock
            {
                FontSize = 10.0,
                FontWeight = FontWeight.Bold,
                LetterSpacing = 1.0,
                Foreground = new ImmutableSolidColorBrush(4288384255u),
                TextWrapping = TextWrapping.Wrap
            };
            BindPath(heading, TextBlock.TextProperty, nameof(GameSuggestionViewModel.Heading));
            BindPath(heading, Visual.IsVisibleProperty, nameof(GameSuggestionViewModel.IsRevealed));
            stack.Children.Add(heading);

            // ClipToBounds makes the 10-unit rounded corners clip the layered cover content
            // inside, including the image.
            var cover = new AspectRatioBorder
            {
                Width = 240.0,
                AspectRatio = 0.6667,
                CornerRadius = new CornerRadius(10.0),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(cover);

            // Grid children share one cell and draw in the order they are added. The brush
            // background sits at the bottom, the initials above it, and the remote image on top.
            var coverGrid = new Grid();
            cover.Child = coverGrid;

            var coverBackground = new Border();
            BindPath(coverBackground, Border.BackgroundProperty, nameof(GameSuggestionViewModel.CoverBrush));
            coverGrid.Children.Add(coverBackground);

            var initial = new TextBlock
            {
                FontSize = 38.0,
                FontWeight = FontWeight.Black,
                Foreground = new ImmutableSolidColorBrush(1157627903u),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            BindPath(initial, TextBlock.TextProperty, nameof(GameSuggestionViewModel.CoverInitials));
            coverGrid.Children.Add(initial);

            // The DecodeWidth of 480 is twice the 240 width set on the cover.
            var image = new RemoteImage
            {
                DecodeWidth = 480,
                Stretch = Stretch.UniformToFill
            };
            BindPath(image, RemoteImage.UrlProperty, nameof(GameSuggestionViewModel.CoverUrl));
            coverGrid.Children.Add(image);

            // A title longer than two wrapped lines is cut off with a trailing ellipsis.
            var title = new TextBlock
            {
                FontSize = 15.0,
                FontWeight = FontWeight.SemiBold,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            BindPath(title, TextBlock.TextProperty, nameof(GameSuggestionViewModel.Title));
            BindPath(title, Visual.IsVisibleProperty, nameof(GameSuggestionViewModel.IsRevealed));
            stack.Children.Add(title);

            var openButton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            openButton.Classes.Add("secondary");
            // The localization extension may return either a binding or a plain value. A binding
            // is attached so that the caption follows its source; any other value is set once as
            // the content.
            object content = new TrExtension("Library.SuggestionOpen").ProvideValue(services);
            if (content is BindingBase contentBinding)
            {
                openButton.Bind(ContentControl.ContentProperty, contentBinding);
            }
            else
            {
                openButton.Content = content;
            }
            // Clicking the button runs the OpenCommand found on the card's DataContext. If that
            // property is null, the button has no command.
            BindPath(openButton, Button.CommandProperty, nameof(GameSuggestionViewModel.OpenCommand));
            BindPath(openButton, Visual.IsVisibleProperty, nameof(GameSuggestionViewModel.IsRevealed));
            stack.Children.Add(openButton);

            return card;
        }

        /// <summary>
        /// Binds one property of the suggestion slot by name; the binding follows change
        /// notification, so the target updates whenever the source raises it.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
        {
            // With no source given, the path resolves against the target's DataContext, which each
            // control here inherits from the card. A misspelled or absent name is therefore not
            // caught when the card is built.
            target.Bind(property, new Binding(path));
        }
    }
}
