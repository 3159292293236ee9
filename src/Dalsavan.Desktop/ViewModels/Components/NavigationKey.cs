/*
 * Identifies each navigation destination: library, discover, deals, wishlist, downloads and
 * settings.
 */
namespace Dalsavan.Desktop.ViewModels.Components;

public enum NavigationKey { Library, Discover, Deals, Wishlist, Downloads, Settings }
