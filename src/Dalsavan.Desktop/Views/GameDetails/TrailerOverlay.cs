/*
 * Shows one trailer as a modal card: cover image, title, description and two buttons, centred over
 * a dimmed full-size backdrop. The caller passes a close callback, and the overlay never removes
 * itself. The callback runs from the close button or from a press on the bare backdrop. The watch
 * button hands the video URL to the external link service.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dalsavan.Application.Shell;
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.GameDetails;
using Microsoft.Extensions.DependencyInjection;

namespace Dalsavan.Desktop.Views.GameDetails;

/// <summary>
/// The main window's trailer overlay: the trailer's picture, title and source over a dark backdrop,
/// with a button that opens the trailer's link and one that closes the overlay (as does a press on
/// the backdrop).
/// </summary>
public sealed class TrailerOverlay : UserControl
{
    public TrailerOverlay(GameVideoViewModel video, Action close)
    {
        var L = LocalizationService.Instance;
        var watch = new Button { Content = L.Get("Game.WatchTrailer"), Classes = { "primary" } };
        // The link service is looked up from App.Services when the button is clicked, not when the
        // overlay is built. The handler awaits the open call.
        watch.Click += async (_, _) =>
            await App.Services.GetRequiredService<IExternalLinkService>().OpenAsync(video.Url);
        var closeButton = new Button { Content = L.Get("Gallery.Close"), Classes = { "secondary" } };
        closeButton.Click += (_, _) => close();

        var card = new Border
        {
            MaxWidth = 960,
            Margin = new Thickness(40),
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(14),
            Background = new ImmutableSolidColorBrush(0xFF111520),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new AspectRatioBorder
                    {
                        // The image area keeps a 16:9 shape. At the card's full 960 width, minus
                        // 16 padding on each side, it is 928 wide and 928 × 9 / 16 = 522 high.
                        AspectRatio = 16d / 9d,
                        CornerRadius = new CornerRadius(10),
                        ClipToBounds = true,
                        Background = new ImmutableSolidColorBrush(0xFF080B12),
                        Child = new RemoteImage { Url = video.Cover, DecodeWidth = 1920, Stretch = Stretch.UniformToFill }
                    },
                    new TextBlock { Text = video.Title, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = video.Description, FontSize = 11, Classes = { "caption" } },
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Children = { watch, closeButton } }
                }
            }
        };
        var backdrop = new Grid { Background = new ImmutableSolidColorBrush(0xE6070A0F), Children = { card } };
        backdrop.PointerPressed += (_, e) =>
        {
            // Presses on the card's children bubble up to this handler too. Comparing the Source
            // means only presses on the backdrop itself call close, not presses inside the card.
            if (ReferenceEquals(e.Source, backdrop))
                close();
        };
        Content = backdrop;
    }
}
