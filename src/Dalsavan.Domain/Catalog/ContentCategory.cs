namespace Dalsavan.Domain.Catalog;

/// <summary>
/// The kind of a related item, in the order <see cref="RelatedGameInfoOrder"/> renders it:
/// runtime (something to play), tool, addon.
/// </summary>
public enum ContentCategory
{
    Runtime,
    Tool,
    Addon
}

public static class ContentCategoryExtensions
{
    public static int Order(this ContentCategory category) => (int)category;

    /// <summary>
    /// Classifies an IGDB-style game type: add-on content (DLC, expansion, pack, episode, season,
    /// update, soundtrack) is an addon, editors, mods and servers are tools, the rest is playable.
    /// </summary>
    public static ContentCategory FromGameType(string? gameType)
    {
        var type = gameType?.Trim().ToLowerInvariant() ?? string.Empty;
        if (type.Length == 0 || type.Contains("standalone") || type.Contains("expanded"))
        {
            return ContentCategory.Runtime;
        }

        string[] addons = ["dlc", "addon", "add-on", "expansion", "pack", "episode", "season", "update", "soundtrack"];
        if (addons.Any(type.Contains))
        {
            return ContentCategory.Addon;
        }

        string[] tools = ["tool", "editor", "mod", "server", "sdk"];
        return tools.Any(type.Contains) ? ContentCategory.Tool : ContentCategory.Runtime;
    }
}
