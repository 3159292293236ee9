/*
 * Builds the library page in code. It adds styles for the installed-filter toggle, then the shared
 * card template resource. Next comes a scrolling stack of header, banners, featured hero, filters,
 * game sections and empty state, with the suggestion overlay drawn above it. Most values are bound
 * by path to DataContext properties, and fixed labels go through Localized.
 */
using Dalsavan.Desktop.Controls;
using Dalsavan.Desktop.Localization;
using Dalsavan.Desktop.ViewModels.Components;
using Dalsavan.Desktop.ViewModels.Library;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace Dalsavan.Desktop.Views.Library;

public partial class LibraryPageView : UserControl
{
    /// <summary>
    /// Builds the whole page in code, then registers FeaturedHero in a new name scope so lookups by
    /// that name resolve.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("installed-filter"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF141A27)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF2A3346)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFF4F6FC)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7, 12, 7)),
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("installed-filter").Class(":checked"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF7C5CFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF9277FF)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            }
        });

        Resources.Add("LibraryCardTemplate", CreateLibraryCardTemplate());

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    Spacing = 6,
                    Children =
                    {
                        Localized(new TextBlock { Classes = { "h1" } }, TextBlock.TextProperty, "Library.Title"),
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("Summary"), Classes = { "muted" } },
                        new TextBlock { [!TextBlock.TextProperty] = new Binding("LastSyncText"), Classes = { "caption" } },
                    }
                },
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "secondary" },
                    [!Button.CommandProperty] = new Binding("RefreshCommand"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            new Path
                            {
                                Data = Geometry.Parse("M20 11a8 8 0 1 0-2.34 5.66M20 4v7h-7"),
                                Width = 14,
                                Height = 14,
                                Stretch = Stretch.Uniform,
                                Stroke = new ImmutableSolidColorBrush(0xFFC5CCDA),
                                StrokeThickness = 1.7,
                                StrokeLineCap = PenLineCap.Round,
                                StrokeJoin = PenLineJoin.Round,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            Localized(new TextBlock(), TextBlock.TextProperty, "Common.Update"),
                        }
                    }
                },
            }
        };

        var connectBanner = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowConnectAccountsHint"),
            CornerRadius = new CornerRadius(14),
            Background = new ImmutableSolidColorBrush(0xFF151E2D),
            BorderBrush = new ImmutableSolidColorBrush(0xFF2A3D5C),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 12,
                Children =
                {
                    new Border
                    {
                        Width = 30,
                        Height = 30,
                        CornerRadius = new CornerRadius(9),
                        Background = new ImmutableSolidColorBrush(0xFFD9E2F2),
                        Child = new TextBlock
                        {
                            Text = "+",
                            FontSize = 15,
                            FontWeight = FontWeight.Bold,
                            Foreground = new ImmutableSolidColorBrush(0xFF10131B),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        }
                    },
                    new TextBlock
                    {
                        [Grid.ColumnProperty] = 1,
                        [!TextBlock.TextProperty] = new Binding("ConnectAccountsHint"),
                        Classes = { "muted" },
                        FontSize = 12,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    Localized(new Button
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "secondary" },
                        [!Button.CommandProperty] = new Binding("ConnectAccountsCommand"),
                        VerticalAlignment = VerticalAlignment.Center,
                    }, ContentControl.ContentProperty, "Library.ConnectAccounts"),
                }
            }
        };

        var warningBanner = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("HasWarning"),
            CornerRadius = new CornerRadius(14),
            Background = new ImmutableSolidColorBrush(0xFF2A181B),
            BorderBrush = new ImmutableSolidColorBrush(0xFF5A2D34),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 12, 16, 12),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("WarningMessage"),
                Foreground = new ImmutableSolidColorBrush(0xFFFFB4B4),
                FontSize = 12,
            }
        };

        var heroScrim = new Border();
        heroScrim.Bind(Border.BackgroundProperty, heroScrim.GetResourceObservable("HeroScrimBrush"));

        var bottomScrim = new Border();
        bottomScrim.Bind(Border.BackgroundProperty, bottomScrim.GetResourceObservable("BottomScrimBrush"));
        bottomScrim.Opacity = 0.65;

        var featuredHero = new AspectRatioBorder
        {
            [!Visual.IsVisibleProperty] = new Binding("HasFeatured"),
            Name = "FeaturedHero",
            AspectRatio = 3,
            CornerRadius = new CornerRadius(24),
            ClipToBounds = true,
            BoxShadow = BoxShadows.Parse("0 24 60 0 #66000000"),
            Child = new Grid
            {
                Children =
                {
                    new Border { [!Border.BackgroundProperty] = new Binding("Featured.HeroBrush") },
                    new RemoteImage
                    {
                        [!RemoteImage.UrlProperty] = new Binding("Featured.HeroUrl"),
                        DecodeWidth = 1600,
                        Stretch = Stretch.UniformToFill,
                        Opacity = 0.58,
                    },
                    heroScrim,
                    bottomScrim,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 16, 18, 0),
                        Children =
                        {
                            new Button
                            {
                                Classes = { "icon" },
                                [!Button.CommandProperty] = new Binding("PreviousFeaturedCommand"),
                                Content = "‹",
                                FontSize = 20,
                                Padding = new Thickness(0),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("FeaturedPositionText"),
                                FontSize = 10,
                                Foreground = new ImmutableSolidColorBrush(0xFFDCE8F5),
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new Button
                            {
                                Classes = { "icon" },
                                [!Button.CommandProperty] = new Binding("NextFeaturedCommand"),
                                Content = "›",
                                FontSize = 20,
                                Padding = new Thickness(0),
                                HorizontalContentAlignment = HorizontalAlignment.Center,
                                VerticalContentAlignment = VerticalAlignment.Center,
                            },
                        }
                    },
                    new Grid
                    {
                        Margin = new Thickness(34, 28, 34, 28),
                        ColumnDefinitions = new ColumnDefinitions("*,170"),
                        Children =
                        {
                            new StackPanel
                            {
                                VerticalAlignment = VerticalAlignment.Bottom,
                                Spacing = 11,
                                MaxWidth = 700,
                                Children =
                                {
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Border
                                            {
                                                Classes = { "demoPill" },
                                                Background = new ImmutableSolidColorBrush(0x24FFFFFF),
                                                BorderBrush = new ImmutableSolidColorBrush(0x44FFFFFF),
                                                Child = Localized(new TextBlock
                                                {
                                                    FontSize = 9,
                                                    FontWeight = FontWeight.Bold,
                                                    LetterSpacing = 1.3,
                                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                                }, TextBlock.TextProperty, "Library.Featured"),
                                            },
                                            new Border
                                            {
                                                Classes = { "chip" },
                                                Background = new ImmutableSolidColorBrush(0x99000000),
                                                BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFF),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.HasGenre"),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("Featured.Genre"),
                                                    FontSize = 10,
                                                    Foreground = new ImmutableSolidColorBrush(0xFFE7EBF4),
                                                }
                                            },
                                        }
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Featured.Title"),
                                        FontSize = 43,
                                        FontWeight = FontWeight.Bold,
                                        LetterSpacing = -1.3,
                                        Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                        MaxLines = 1,
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new ItemsControl
                                            {
                                                [!ItemsControl.ItemsSourceProperty] = new Binding("Featured.Stores"),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.IsGame"),
                                                ItemsPanel = new FuncTemplate<Panel?>(CreateStoreBadgesPanel),
                                                ItemTemplate = new FuncDataTemplate<StoreBadgeViewModel>((_, _) => CreateStoreBadge()),
                                            },
                                            new Border
                                            {
                                                Classes = { "chip" },
                                                Background = new ImmutableSolidColorBrush(0xB3121722),
                                                BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFF),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.ShowMetaScore"),
                                                Child = new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 5,
                                                    Children =
                                                    {
                                                        new TextBlock
                                                        {
                                                            Text = "MC",
                                                            FontSize = 9,
                                                            Foreground = new ImmutableSolidColorBrush(0xFFB9C2D4),
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("Featured.MetaLabel"),
                                                            FontSize = 10,
                                                            FontWeight = FontWeight.Bold,
                                                            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                                        },
                                                    }
                                                }
                                            },
                                            new Border
                                            {
                                                Classes = { "chip" },
                                                Background = new ImmutableSolidColorBrush(0xB3121722),
                                                BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFF),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.ShowReleaseYear"),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("Featured.ReleaseYearLabel"),
                                                    FontSize = 10,
                                                    Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                                }
                                            },
                                        }
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("Featured.Summary"),
                                        Classes = { "muted" },
                                        Foreground = new ImmutableSolidColorBrush(0xFFE0E5EF),
                                        FontSize = 12,
                                        MaxLines = 2,
                                        TextTrimming = TextTrimming.CharacterEllipsis,
                                        MaxWidth = 650,
                                        HorizontalAlignment = HorizontalAlignment.Left,
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 10,
                                        Margin = new Thickness(0, 2, 0, 0),
                                        Children =
                                        {
                                            new Button
                                            {
                                                Classes = { "primary" },
                                                [!Button.CommandProperty] = new Binding("Featured.OpenCommand"),
                                                [!ContentControl.ContentProperty] = new Binding("Featured.PrimaryCtaLabel"),
                                            },
                                            Localized(new Button
                                            {
                                                Classes = { "secondary" },
                                                [!Button.CommandProperty] = new Binding("Featured.OpenCommand"),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.IsGame"),
                                            }, ContentControl.ContentProperty, "Library.WhereToBuy"),
                                            new Border
                                            {
                                                Classes = { "chip" },
                                                Background = new ImmutableSolidColorBrush(0x8810141F),
                                                BorderBrush = new ImmutableSolidColorBrush(0x33FFFFFF),
                                                [!Visual.IsVisibleProperty] = new Binding("Featured.IsInstalled"),
                                                VerticalAlignment = VerticalAlignment.Center,
                                                Child = Localized(new TextBlock
                                                {
                                                    FontSize = 10,
                                                    Foreground = new ImmutableSolidColorBrush(0xFF8CF1CB),
                                                }, TextBlock.TextProperty, "Badge.Installed"),
                                            },
                                        }
                                    },
                                }
                            },
                            new Border
                            {
                                [Grid.ColumnProperty] = 1,
                                Width = 150,
                                Height = 214,
                                CornerRadius = new CornerRadius(14),
                                ClipToBounds = true,
                                VerticalAlignment = VerticalAlignment.Bottom,
                                [!Visual.IsVisibleProperty] = new Binding("Featured.IsGame"),
                                BoxShadow = BoxShadows.Parse("0 16 36 0 #88000000"),
                                Child = new Grid
                                {
                                    Children =
                                    {
                                        new Border { [!Border.BackgroundProperty] = new Binding("Featured.CoverBrush") },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("Featured.CoverInitials"),
                                            FontSize = 38,
                                            FontWeight = FontWeight.Black,
                                            Foreground = new ImmutableSolidColorBrush(0x55FFFFFF),
                                            HorizontalAlignment = HorizontalAlignment.Center,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                        new RemoteImage
                                        {
                                            [!RemoteImage.UrlProperty] = new Binding("Featured.CoverUrl"),
                                            DecodeWidth = 400,
                                            Stretch = Stretch.UniformToFill,
                                        },
                                    }
                                }
                            },
                        }
                    },
                }
            }
        };
        featuredHero.PointerEntered += OnFeaturedPointerEntered;
        featuredHero.PointerExited += OnFeaturedPointerExited;

        var filterBar = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,*,Auto"),
            ColumnSpacing = 8,
            Children =
            {
                Localized(new ToggleButton
                {
                    Classes = { "installed-filter" },
                    [!ToggleButton.IsCheckedProperty] = new Binding("OnlyInstalled"),
                    Height = 34,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                }, ContentControl.ContentProperty, "Library.OnlyInstalled"),
                new Button
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "secondary" },
                    [!ContentControl.ContentProperty] = new Binding("SelectedStoreLabel"),
                    Width = 220,
                    Height = 34,
                    FontSize = 11,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Flyout = new Flyout
                    {
                        Content = new Border
                        {
                            Background = new ImmutableSolidColorBrush(0xFF101B27),
                            BorderBrush = new ImmutableSolidColorBrush(0xFF253047),
                            BorderThickness = new Thickness(1),
                            CornerRadius = new CornerRadius(9),
                            Padding = new Thickness(8),
                            Width = 220,
                            MaxHeight = 260,
                            Child = new ScrollViewer
                            {
                                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                Content = new StackPanel
                                {
                                    Spacing = 2,
                                    Children =
                                    {
                                        Localized(new Button
                                        {
                                            [!Button.CommandProperty] = new Binding("ClearStoreFilterCommand"),
                                            FontSize = 10,
                                            HorizontalAlignment = HorizontalAlignment.Stretch,
                                            HorizontalContentAlignment = HorizontalAlignment.Left,
                                            Padding = new Thickness(6, 4, 6, 4),
                                        }, ContentControl.ContentProperty, "Common.AllStores"),
                                        new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("StoreOptions"),
                                            ItemTemplate = new FuncDataTemplate<LibraryStoreOption>((_, _) => CreateStoreOption()),
                                        },
                                    }
                                }
                            }
                        }
                    }
                },
                new TextBlock
                {
                    [Grid.ColumnProperty] = 2,
                    [!TextBlock.TextProperty] = new Binding("GameCountText"),
                    Classes = { "caption" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 0, 0, 0),
                },
                Localized(new TextBlock
                {
                    [Grid.ColumnProperty] = 4,
                    Classes = { "caption" },
                    VerticalAlignment = VerticalAlignment.Center,
                }, TextBlock.TextProperty, "Library.ClickToOpen"),
            }
        };

        var installedSection = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasInstalledGames"),
            Spacing = 10,
            Children =
            {
                Localized(new TextBlock { Classes = { "eyebrow" } }, TextBlock.TextProperty, "Library.InstalledSection"),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("InstalledGames"),
                    ItemTemplate = (IDataTemplate?)Resources["LibraryCardTemplate"],
                    ItemsPanel = new FuncTemplate<Panel?>(CreateInstalledGamesPanel),
                },
            }
        };

        var suggestPrompt = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("ShowSuggestPrompt"),
            Background = new ImmutableSolidColorBrush(0xFF111827),
            BorderBrush = new ImmutableSolidColorBrush(0xFF27354A),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(28, 24, 28, 24),
            Child = new StackPanel
            {
                Spacing = 12,
                MaxWidth = 620,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    Localized(new TextBlock
                    {
                        FontSize = 18,
                        FontWeight = FontWeight.SemiBold,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                    }, TextBlock.TextProperty, "Library.SuggestTitle"),
                    Localized(new TextBlock
                    {
                        Classes = { "muted" },
                        FontSize = 11,
                        TextWrapping = TextWrapping.Wrap,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                    }, TextBlock.TextProperty, "Library.SuggestSubtitle"),
                    Localized(new Button
                    {
                        Classes = { "primary" },
                        [!Button.CommandProperty] = new Binding("SuggestGameCommand"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Padding = new Thickness(32, 12, 32, 12),
                        FontSize = 13,
                    }, ContentControl.ContentProperty, "Library.SuggestButton"),
                }
            }
        };

        var librarySection = new StackPanel
        {
            [!Visual.IsVisibleProperty] = new Binding("HasLibraryGames"),
            Spacing = 10,
            Children =
            {
                Localized(new TextBlock { Classes = { "eyebrow" } }, TextBlock.TextProperty, "Library.LibrarySection"),
                new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("LibraryGames"),
                    ItemTemplate = (IDataTemplate?)Resources["LibraryCardTemplate"],
                    ItemsPanel = new FuncTemplate<Panel?>(CreateLibraryGamesPanel),
                },
            }
        };

        var emptyState = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsEmpty"),
            Classes = { "card" },
            Padding = new Thickness(40),
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10,
                Children =
                {
                    new Border
                    {
                        Width = 48,
                        Height = 48,
                        CornerRadius = new CornerRadius(14),
                        Background = new ImmutableSolidColorBrush(0xFF1B2232),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new Path
                        {
                            Data = Geometry.Parse("M11 4a7 7 0 1 0 0 14 7 7 0 0 0 0-14zm0 2a5 5 0 1 1 0 10 5 5 0 0 1 0-10zm5.2 9.8 4 4"),
                            Width = 21,
                            Height = 21,
                            Stretch = Stretch.Uniform,
                            Stroke = new ImmutableSolidColorBrush(0xFF7C5CFF),
                            StrokeThickness = 1.5,
                            StrokeLineCap = PenLineCap.Round,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        }
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("EmptyTitle"),
                        Classes = { "h3" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("EmptyMessage"),
                        Classes = { "muted" },
                        HorizontalAlignment = HorizontalAlignment.Center,
                        TextAlignment = TextAlignment.Center,
                    },
                }
            }
        };

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(30, 28, 30, 48),
                Spacing = 24,
                Children =
                {
                    header,
                    connectBanner,
                    warningBanner,
                    featuredHero,
                    filterBar,
                    installedSection,
                    suggestPrompt,
                    librarySection,
                    emptyState,
                }
            }
        };
        scrollViewer.ScrollChanged += OnLibraryScrollChanged;

        var suggestionOverlay = new Border
        {
            [!Visual.IsVisibleProperty] = new Binding("IsSuggestionOpen"),
            Background = new ImmutableSolidColorBrush(0xD90A0C12),
            Padding = new Thickness(32),
            Child = new Border
            {
                MaxWidth = 1040,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new ImmutableSolidColorBrush(0xFF0F1420),
                BorderBrush = new ImmutableSolidColorBrush(0xFF2A3346),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(28),
                BoxShadow = BoxShadows.Parse("0 24 70 0 #99000000"),
                Child = new StackPanel
                {
                    Spacing = 18,
                    Children =
                    {
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                            ColumnSpacing = 16,
                            Children =
                            {
                                new StackPanel
                                {
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("SuggestionTitle"),
                                            FontSize = 26,
                                            FontWeight = FontWeight.Bold,
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("SuggestionSubtitle"),
                                            Classes = { "muted" },
                                            FontSize = 12,
                                        },
                                    }
                                },
                                Localized(new Button
                                {
                                    [Grid.ColumnProperty] = 1,
                                    Classes = { "icon" },
                                    [!Button.CommandProperty] = new Binding("CloseSuggestionCommand"),
                                    Content = "✕",
                                    FontSize = 14,
                                }, ToolTip.TipProperty, "Library.SuggestionClose"),
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Suggestions"),
                            [!Visual.IsVisibleProperty] = new Binding("HasSuggestions"),
                            ItemsPanel = new FuncTemplate<Panel?>(CreateSuggestionsPanel),
                            ItemTemplate = new FuncDataTemplate<GameSuggestionViewModel>((_, _) => CreateSuggestionCard()),
                        },
                        Localized(new Button
                        {
                            Classes = { "primary" },
                            [!Button.CommandProperty] = new Binding("SuggestGameCommand"),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Padding = new Thickness(24, 10, 24, 10),
                            [!Visual.IsVisibleProperty] = new Binding("CanRefreshSuggestions"),
                        }, ContentControl.ContentProperty, "Library.SuggestionRefresh"),
                    }
                }
            }
        };

        Content = new Grid
        {
            Children =
            {
                scrollViewer,
                suggestionOverlay,
            }
        };

        var nameScope = new NameScope();
        nameScope.Register("FeaturedHero", featuredHero);
        FeaturedHero = featuredHero;
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Applies a localization key to one property: a binding result is bound so the text follows
    /// language changes, any other value is set once. Returns the same object so it can sit inline
    /// in initializers.
    /// </summary>
    private static T Localized<T>(T target, AvaloniaProperty property, string key)
        where T : AvaloniaObject
    {
        // ProvideValue is called with a null service provider, and its result decides whether the
        // key is bound or applied once.
        var value = new TrExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        return target;
    }
}
