namespace Dalsavan.Domain.Catalog;

/// <summary>
/// Canonical store-id constants — the <c>game_store_availability.store_id</c>
/// identifiers read via the public retailer catalog endpoint (which folds
/// unknowns into <c>other</c>), so these are the only ids that endpoint
/// keeps verbatim and a client can resolve.
/// </summary>
public static class StoreIds
{
    /// <summary>
    /// Each value must match the store_id the retailer catalog endpoint keeps verbatim, since an id
    /// it does not know comes back as other. These strings are compared, not just shown, so
    /// renaming one breaks that match for every offer already carrying the old text.
    /// </summary>
    public const string Steam = "steam";
    public const string Epic = "epic";
    public const string Gog = "gog";
    public const string Amazon = "amazon";
    public const string Ea = "ea";
    public const string Ubisoft = "ubisoft";
    public const string BattleNet = "battlenet";
    public const string ItchIo = "itchio";
    public const string Fanatical = "fanatical";
    /// <summary>
    /// Two offers can share this one id, so StoreName, not the id, is what tells them apart.
    /// </summary>
    public const string GreenManGaming = "greenmangaming";
    public const string Humble = "humble";
    public const string WinGameStore = "wingamestore";
    public const string GameBillet = "gamebillet";
    public const string Gamesplanet = "gamesplanet";
    public const string IndieGala = "indiegala";
    public const string GamersGate = "gamersgate";
    public const string DreamGame = "dreamgame";
    public const string Gamesload = "gamesload";
    public const string Noctre = "noctre";
    public const string Microsoft = "microsoft";
    public const string Nuuvem = "nuuvem";
    public const string Psn = "psn";
    /// <summary>
    /// Local stands with the retailer ids yet the block lists it like any store, so check callers
    /// before treating every id here as something sold.
    /// </summary>
    public const string Local = "local";
}
