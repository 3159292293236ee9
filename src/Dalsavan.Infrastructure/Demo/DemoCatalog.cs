/*
 * Holds a fixed list of sample games, each with its metadata and per-store sale offers. Lookup is
 * by title only.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Demo;

/// <summary>
/// A small table of demonstration games, each with its metadata and the store offers the demo
/// price provider turns into quotes. Titles are matched without regard to case or surrounding
/// spaces.
/// </summary>
internal static class DemoCatalog
{
    /// <summary>
    /// An offer whose price equals its original price and whose DaysLeft is 0 appears here too, for
    /// example Hades on steam.
    /// </summary>
    internal sealed record Offer(string StoreId, decimal Price, decimal OriginalPrice, int DaysLeft);

    internal sealed record Entry(GameMetadata Metadata, IReadOnlyList<Offer> Offers);

    private static readonly IReadOnlyList<Entry> Entries =
    [
        Create("Hollow Knight", 2017, "Team Cherry", ["Metroidvania", "Action"],
            new Offer("steam", 23.99m, 47.99m, 3), new Offer("gog", 27.99m, 47.99m, 0), new Offer("ea", 20m, 47.99m, 2)),
        Create("Celeste", 2018, "Maddy Makes Games", ["Platform"],
            new Offer("epic", 14.69m, 36.99m, 5), new Offer("ubisoft", 10m, 36.99m, 1)),
        Create("Hades", 2020, "Supergiant Games", ["Roguelike", "Action"],
            new Offer("steam", 47.49m, 47.49m, 0), new Offer("epic", 28.49m, 47.49m, 7)),
        Create("Stardew Valley", 2016, "ConcernedApe", ["Simulation", "RPG"],
            new Offer("gog", 17.99m, 24.99m, 2), new Offer("amazon", 24.99m, 24.99m, 0)),
    ];

    public static Entry? FindByTitle(string title)
    {
        // The input is trimmed and compared ordinal-case-insensitively, so " celeste " finds
        // Celeste. An unknown title returns null.
        var wanted = title.Trim();
        return Entries.FirstOrDefault(entry => string.Equals(entry.Metadata.Title, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Publisher copies the developer, and every entry lists Windows as its only platform.
    /// </summary>
    private static Entry Create(string title, int year, string developer, IReadOnlyList<string> genres, params Offer[] offers) =>
        new(new GameMetadata
        {
            Title = title,
            ReleaseYear = year,
            Developer = developer,
            Publisher = developer,
            Genres = genres,
            Platforms = ["Windows"],
        }, offers);
}
