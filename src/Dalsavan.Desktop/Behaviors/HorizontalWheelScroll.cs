/*
 * Turns mouse wheel movement over a ScrollViewer into horizontal scrolling once the attached
 * Enabled flag is set on it. Setting the flag true adds a tunnelling wheel handler and setting it
 * false removes it. The handler takes the stronger wheel axis, scales it, clamps the new offset to
 * the scrollable width and marks the event handled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Dalsavan.Desktop.Behaviors;

public sealed class HorizontalWheelScroll
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<HorizontalWheelScroll, Control, bool>("Enabled");

    static HorizontalWheelScroll()
    {
        EnabledProperty.Changed.AddClassHandler<Control>((control, args) =>
        {
            if (args.NewValue is true)
            {
                control.AddHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged, Avalonia.Interactivity.RoutingStrategies.Tunnel);
                return;
            }

            control.RemoveHandler(InputElement.PointerWheelChangedEvent, OnPointerWheelChanged);
        });
    }

    public static void SetEnabled(Control control, bool value)
    {
        control.SetValue(EnabledProperty, value);
    }

    public static bool GetEnabled(Control control)
    {
        return control.GetValue(EnabledProperty);
    }

    private static void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // On any other control the handler returns without effect.
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var maxOffset = Math.Max(0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width);
        if (maxOffset <= 0)
        {
            return;
        }

        var rawDelta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y)
            ? e.Delta.X
            : e.Delta.Y;
        if (Math.Abs(rawDelta) < 0.001)
        {
            return;
        }

        // Example: Delta (0, -1) gives rawDelta -1 and a step of -90, so an offset of 100 moves to
        // 190, clamped to maxOffset.
        var horizontalStep = rawDelta * 90;
        var nextOffset = Math.Clamp(scrollViewer.Offset.X - horizontalStep, 0, maxOffset);
        // When the offset barely moves, as at either edge, the event is left unhandled so it keeps
        // routing.
        if (Math.Abs(nextOffset - scrollViewer.Offset.X) < 0.5)
        {
            return;
        }

        scrollViewer.Offset = new Vector(nextOffset, scrollViewer.Offset.Y);
        e.Handled = true;
    }
}
