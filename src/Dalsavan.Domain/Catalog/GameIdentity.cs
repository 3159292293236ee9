/*
 * Turns display titles into comparable keys and ids. NormalizeBase strips accents, lowercases the
 * text, turns "&" into "and" and drops trademark signs. Compact then reduces anything outside a-z
 * and 0-9 to single spaces. NormalizeTitle also cuts edition suffixes, so editions of a game share
 * one key, while CreateAddonKey keeps them. CreateId hashes the edition-free key, so all titles
 * with the same key get the same id.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Dalsavan.Domain.Catalog;

public static partial class GameIdentity
{
    public static string NormalizeTitle(string title)
    {
        var normalized = NormalizeBase(title);
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // Cuts from the first edition word that follows another word (not "the") to the end, so
        // "Alpha Remastered" and "Alpha" share one key while "Ultimate Chicken Horse" stays whole.
        normalized = EditionSuffixRegex().Replace(normalized, " ");
        // The cut leaves a trailing space, which Compact trims: "Alpha Remastered" becomes "alpha
        // " and then "alpha".
        return Compact(normalized);
    }

    public static string CreateAddonKey(string title)
        => Compact(NormalizeBase(title));

    public static string CreateKey(string title)
        => NormalizeTitle(title);

    private static string NormalizeBase(string title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        // FormD splits accented letters into a base letter plus combining marks, which the loop
        // drops, so "Pokémon" becomes "Pokemon".
        var withoutMarks = title.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(withoutMarks.Length);
        foreach (var character in withoutMarks)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
            {
                builder.Append(character);
            }
        }

        return builder.ToString()
            .Normalize(NormalizationForm.FormC)
            .ToLowerInvariant()
            .Replace("&", " and ", StringComparison.Ordinal)
            .Replace("™", string.Empty, StringComparison.Ordinal)
            .Replace("®", string.Empty, StringComparison.Ordinal);
    }

    private static string Compact(string value)
    {
        if (value.Length == 0)
        {
            return string.Empty;
        }

        // Non-ASCII letters such as "ß" also become spaces here, so a title made only of them
        // compacts to an empty key.
        value = NonAlphaNumericRegex().Replace(value, " ").Trim();
        return WhitespaceRegex().Replace(value, " ");
    }

    public static string CreateId(string title)
    {
        var key = CreateKey(title);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // Keeps the first 16 hex characters, which is 8 of the 32 hash bytes, lowercased after
        // Convert.ToHexString's uppercase output.
        return "game_" + Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    // Editions/suffix markers that should not split a game into a separate identity.
    [GeneratedRegex(@"(?<=\b(?!the\b)\w.*)\b(?:the\s+)?(definitive|deluxe|ultimate|complete|game of the year|goty|director'?s cut|final cut|enhanced|remastered|legendary|anniversary)\b.*$", RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex EditionSuffixRegex();

    [GeneratedRegex("[^a-z0-9]+", RegexOptions.Compiled)]
    private static partial Regex NonAlphaNumericRegex();

    [GeneratedRegex("\\s+", RegexOptions.Compiled)]
    private static partial Regex WhitespaceRegex();
}
