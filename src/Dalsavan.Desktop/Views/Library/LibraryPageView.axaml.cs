/*
 * Code-behind for the library page that adds view-only behaviour on top of the
 * LibraryPageViewModel. It slides and fades the featured hero whenever the view model reports a
 * new Featured item. It asks for more items when scrolling nears the bottom, and pauses the
 * carousel while the pointer is over the hero. It also prefetches a game card only after the
 * pointer has rested on it. The property subscription follows DataContext changes, and a single
 * prefetch timer is shared across all cards through _hoveredCard.
 */
using System.ComponentModel;
using Dalsavan.Desktop.ViewModels.Library;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;

namespace Dalsavan.Desktop.Views.Library;

public partial class LibraryPageView : UserControl
{
    // Dwell time before a hovered game card runs its prefetch, so that skimming across cards
    // doesn't queue work for each of them.
    private static readonly TimeSpan PrefetchDwell = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// At most one timer exists at a time; CancelPrefetch stops and clears it together with
    /// _hoveredCard.
    /// </summary>
    private DispatcherTimer? _prefetchTimer;
    private GameCardViewModel? _hoveredCard;
    private LibraryPageViewModel? _libraryViewModel;
    private TranslateTransform? _featuredTranslate;
    /// <summary>
    /// Featured changes that arrive mid-animation are ignored rather than starting a second loop on
    /// the same transform.
    /// </summary>
    private bool _featuredAnimating;

    public LibraryPageView()
    {
        InitializeComponent();
        _featuredTranslate = new TranslateTransform();
        FeaturedHero.RenderTransform = _featuredTranslate;
        DataContextChanged += OnLibraryDataContextChanged;
    }

    private void OnLibraryDataContextChanged(object? sender, EventArgs e)
    {
        // Detach from the previous view model first, so a replaced DataContext no longer triggers
        // animations here.
        if (_libraryViewModel is not null)
            _libraryViewModel.PropertyChanged -= OnLibraryViewModelPropertyChanged;

        _libraryViewModel = DataContext as LibraryPageViewModel;
        if (_libraryViewModel is not null)
            _libraryViewModel.PropertyChanged += OnLibraryViewModelPropertyChanged;
    }

    private void OnLibraryViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // With no view model attached, direction falls back to 1, a positive offset.
        if (e.PropertyName == nameof(LibraryPageViewModel.Featured))
            _ = AnimateFeaturedChangeAsync(_libraryViewModel?.FeaturedDirection ?? 1);
    }

    private async Task AnimateFeaturedChangeAsync(int direction)
    {
        if (_featuredTranslate is null || _featuredAnimating) return;

        _featuredAnimating = true;

        try
        {
            var width = Math.Max(240, FeaturedHero.Bounds.Width);
            // Width 600 gives min(110, 72) = 72 px; width 1200 caps at 110; widths under 240 are
            // treated as 240, giving 28.8.
            var offset = Math.Min(110, width * 0.12) * (direction >= 0 ? 1 : -1);
            _featuredTranslate.X = offset;
            FeaturedHero.Opacity = 0.35;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 220)
            {
                var t = Math.Clamp(sw.Elapsed.TotalMilliseconds / 220, 0, 1);
                // Cubic ease-out, so t = 0.5 already gives eased = 0.875 and most of the motion
                // happens early.
                var eased = 1 - Math.Pow(1 - t, 3);
                _featuredTranslate.X = offset * (1 - eased);
                FeaturedHero.Opacity = 0.35 + (0.65 * eased);
                await Task.Delay(16);
            }

            // Snap to the final state, because the loop can exit before t reaches exactly 1.
            _featuredTranslate.X = 0;
            FeaturedHero.Opacity = 1;
        }
        finally
        {
            _featuredAnimating = false;
        }
    }

    private void OnLibraryScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer s || DataContext is not LibraryPageViewModel vm || !vm.ShowLoadMore)
            return;

        // Pixels left below the viewport; extent 2000, offset 1500 and viewport 400 give 100,
        // which is within 320 and requests more.
        var distance = s.Extent.Height - (s.Offset.Y + s.Viewport.Height);
        if (distance <= 320) vm.LoadMoreCommand.Execute(null);
    }

    private void OnFeaturedPointerEntered(object? sender, PointerEventArgs e)
    {
        (DataContext as LibraryPageViewModel)?.PauseFeaturedCarousel();
    }

    private void OnFeaturedPointerExited(object? sender, PointerEventArgs e)
    {
        (DataContext as LibraryPageViewModel)?.ResumeFeaturedCarousel();
    }

    private void OnGameCardPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Control { DataContext: GameCardViewModel card }) return;

        // Any pending prefetch for a previously hovered card is dropped.
        CancelPrefetch();
        _hoveredCard = card;
        _prefetchTimer = new DispatcherTimer { Interval = PrefetchDwell };
        _prefetchTimer.Tick += (_, _) =>
        {
            // Runs once: it checks the card is still the hovered one, then cancels itself.
            if (ReferenceEquals(_hoveredCard, card)) card.PrefetchCommand.Execute(null);
            CancelPrefetch();
        };
        _prefetchTimer.Start();
    }

    private void OnGameCardPointerExited(object? sender, PointerEventArgs e)
    {
        // Only the card that started the timer can cancel it, so a late exit from an older card
        // leaves a newer hover running.
        if (sender is Control { DataContext: GameCardViewModel card } && ReferenceEquals(_hoveredCard, card))
            CancelPrefetch();
    }

    private void CancelPrefetch()
    {
        _prefetchTimer?.Stop();
        _prefetchTimer = null;
        _hoveredCard = null;
    }
}
