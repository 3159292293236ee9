/*
 * Holds one preformatted row of a game's price history for display.
 */
namespace Dalsavan.Desktop.ViewModels.GameDetails;

public sealed record PriceHistoryPointViewModel(
    string DateLabel,
    string PriceLabel,
    string ShopName);
