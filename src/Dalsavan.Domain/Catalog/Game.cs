
/*
 * A merged catalog entry for one game. Its flags and picks are computed from the Ownerships and
 * Offers lists on every read and are not stored.
 */
namespace Dalsavan.Domain.Catalog;

public sealed class Game
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    /// <summary>Normalized key used to merge duplicates across providers.</summary>
    public required string MatchKey { get; init; }
    public bool IsOwned => Ownerships.Count > 0;
    public bool IsInstalled => Ownerships.Any(ownership => ownership.IsInstalled);
    public bool IsDemo => Ownerships.Any(ownership => ownership.IsDemo) || Offers.Any(offer => offer.IsDemo);
    /// <summary>
    /// Offers priced zero or below are skipped, so free offers never count as the best one. The
    /// result is null when no offer has a positive price.
    /// </summary>
    public StoreOffer? BestOffer => Offers.Where(offer => offer.Price > decimal.Zero).MinBy(offer => offer.Price);
    /// <summary>
    /// Installed ownerships sort first, then non-demos, then by ordinal provider id. The result is
    /// null when there are no ownerships.
    /// </summary>
    public GameOwnership? PrimaryOwnership => Ownerships
        .OrderByDescending(ownership => ownership.IsInstalled)
        .ThenBy(ownership => ownership.IsDemo)
        .ThenBy(ownership => ownership.ProviderId, StringComparer.Ordinal)
        .FirstOrDefault();

    public string? AccentColor => Metadata.AccentColor;

    public GameMetadata Metadata { get; init; } = new() { Title = string.Empty };
    public IReadOnlyList<GameOwnership> Ownerships { get; init; } = [];
    public IReadOnlyList<StoreOffer> Offers { get; init; } = [];
}
