/*
 * Fills up to a fixed number of slots, taking server items first and then fallback items, and
 * skipping any item whose key is blank or already used, with keys compared case-insensitively.
 */
namespace Dalsavan.Application.Featured;

public static class FeaturedSlotMerger
{
    public static IReadOnlyList<T> Merge<T>(
        IReadOnlyList<T> serverItems,
        IReadOnlyList<T> fallbackItems,
        int slotCount,
        Func<T, string> keySelector)
    {
        // A zero or negative slot count returns an empty list.
        if (slotCount <= 0)
        {
            return Array.Empty<T>();
        }

        var results = new List<T>(slotCount);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddItems(serverItems, results, used, slotCount, keySelector);
        AddItems(fallbackItems, results, used, slotCount, keySelector);

        return results;
    }

    private static void AddItems<T>(
        IReadOnlyList<T> items,
        List<T> result,
        HashSet<string> used,
        int slotCount,
        Func<T, string> keySelector)
    {
        foreach (var item in items)
        {
            if (result.Count >= slotCount)
            {
                return;
            }

            var key = keySelector(item);
            // Example: server keys A, a, B, fallback C and slotCount 3 give A, B, C, because "a"
            // matches "A".
            if (!string.IsNullOrWhiteSpace(key) && used.Add(key))
            {
                result.Add(item);
            }
        }
    }
}
