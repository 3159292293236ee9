using System.Globalization;

namespace Dalsavan.Desktop.Presentation;

/// <summary>Display names and short marks of the stores, by store id.</summary>
public static class ProviderVisuals
{
    private static readonly Dictionary<string, (string Name, string Short)> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["epic"] = ("Epic Games Store", "EGS"),
        ["gog"] = ("GOG", "GOG"),
        ["steam"] = ("Steam", "STM"),
        ["amazon"] = ("Amazon Games", "AMZ"),
        ["local"] = ("PC", "PC"),
        ["ea"] = ("EA app", "EA"),
        ["ubisoft"] = ("Ubisoft Store", "UBI"),
        ["humble"] = ("Humble Store", "HUM"),
        ["fanatical"] = ("Fanatical", "FAN"),
        ["gmg"] = ("Green Man Gaming", "GMG"),
    };

    /// <summary>The store's name; an unknown id is shown title-cased.</summary>
    public static string FriendlyName(string storeId) =>
        Known.TryGetValue(storeId ?? string.Empty, out var entry)
            ? entry.Name
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase((storeId ?? string.Empty).Replace('-', ' '));

    /// <summary>A mark of up to three letters for chips; unknown stores use the start of their name.</summary>
    public static string ShortName(string storeId, string storeName)
    {
        if (Known.TryGetValue(storeId ?? string.Empty, out var entry))
        {
            return entry.Short;
        }

        var letters = new string((storeName ?? storeId ?? string.Empty).Where(char.IsLetterOrDigit).Take(3).ToArray());
        return letters.ToUpperInvariant();
    }
}
