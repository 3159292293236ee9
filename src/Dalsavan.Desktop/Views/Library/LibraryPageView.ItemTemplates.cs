/*
 * Static builders that create Avalonia controls in code for the library page's item templates and
 * item panels. Badge and option builders return a control whose bindings use plain paths, so they
 * resolve against whatever item becomes its DataContext. Panel builders only set layout
 * properties. Each builder takes an IServiceProvider and ignores it, and returns a fresh control
 * per call.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Dalsavan.Desktop.Views.Library
{
    public partial class LibraryPageView : UserControl
    {
        private static partial class PageTemplates
        {
            /// <summary>
            /// Lays store badges out left to right, 4 units apart. Template priority beats plain
            /// style setters, but a local value set later still wins.
            /// </summary>
            public static object BuildStoreBadgePanel(IServiceProvider services)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 4d, BindingPriority.Template);
                return panel;
            }

            public static object BuildStoreBadge(IServiceProvider services)
            {
                var chip = new Border();
                // Color must resolve to a brush or something convertible to one, or the chip gets
                // no background.
                chip.Bind(Border.BackgroundProperty, new Binding("Color"));
                chip.CornerRadius = new CornerRadius(4, 4, 4, 4);
                chip.Padding = new Thickness(4, 2, 4, 2);
                // The chip shows ShortName, while hovering shows the full DisplayName as a
                // tooltip.
                chip.Bind(ToolTip.TipProperty, new Binding("DisplayName"));

                var icon = new TextBlock();
                chip.Child = icon;
                icon.Bind(TextBlock.TextProperty, new Binding("ShortName"));
                // At 7 points the icon is meant as a glyph inside a small padded chip, so longer
                // ShortName text will widen the chip.
                icon.FontSize = 7;
                icon.FontWeight = FontWeight.Bold;
                // The text colour is fixed and does not follow the bound background, so some Color
                // values may leave the glyph hard to read.
                icon.Foreground = new ImmutableSolidColorBrush(4279243547U);
                return chip;
            }

            public static object BuildFeaturedStoreBadgesPanel(IServiceProvider services)
            {
                var panel = new StackPanel();
                panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Unlike BuildStoreBadge, this badge's colours are fixed, so only DisplayName changes
            /// per item.
            /// </summary>
            public static object BuildFeaturedStoreBadge(IServiceProvider services)
            {
                var badge = new Border();
                badge.Background = new ImmutableSolidColorBrush(3004307234U);
                badge.BorderBrush = new ImmutableSolidColorBrush(1157627903U);
                badge.BorderThickness = new Thickness(1, 1, 1, 1);
                // A radius far beyond half the badge height gives fully rounded, pill-shaped ends
                // at any text length.
                badge.CornerRadius = new CornerRadius(999, 999, 999, 999);
                badge.Padding = new Thickness(8, 3, 8, 3);

                var label = new TextBlock();
                badge.Child = label;
                label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                label.FontSize = 9;
                label.Foreground = new ImmutableSolidColorBrush(4294046712U);
                return badge;
            }

            /// <summary>
            /// One checkbox per store option, showing Label next to the box.
            /// </summary>
            public static object BuildStoreOption(IServiceProvider services)
            {
                var checkBox = new CheckBox();
                checkBox.Bind(ContentControl.ContentProperty, new Binding("Label"));
                // With the default binding mode, CheckBox.IsChecked is two-way, so toggling writes
                // back to IsSelected.
                checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
                checkBox.FontSize = 10;
                return checkBox;
            }

            /// <summary>
            /// Horizontal WrapPanel: cards fill a row and move to the next row once the width runs
            /// out.
            /// </summary>
            public static object BuildInstalledGamesPanel(IServiceProvider services)
            {
                var panel = new WrapPanel();
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Built the same way as BuildInstalledGamesPanel, so both lists wrap identically.
            /// </summary>
            public static object BuildLibraryGamesPanel(IServiceProvider services)
            {
                var panel = new WrapPanel();
                panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
                return panel;
            }

            /// <summary>
            /// Fixed at three columns. Rows are added as items grow, and every cell gets the same
            /// size.
            /// </summary>
            public static object BuildSuggestionsPanel(IServiceProvider services)
            {
                var grid = new UniformGrid();
                grid.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
                return grid;
            }
        }
    }
}
