/*
 * Guesses Brazilian Portuguese or English by splitting on whitespace and punctuation and counting
 * words found in two small case-insensitive function-word sets. A word in both sets, such as "a"
 * or "as", counts once for each side, so it never tips the result. A tie, including zero to zero,
 * returns null; otherwise the result is "pt-BR" or "en".
 */
namespace Dalsavan.Desktop.Presentation;

/// <summary>
/// Tells Brazilian Portuguese from English text by counting common function words;
/// null when the text is empty or neither side wins.
/// </summary>
public static class TextLanguageDetector
{
    private static readonly HashSet<string> Portuguese = new(StringComparer.OrdinalIgnoreCase)
    {
        "o", "a", "os", "as", "de", "do", "da", "dos", "das", "em", "no", "na", "um", "uma", "que", "é", "e", "com", "para", "por", "seu", "sua", "não", "mais", "você", "ao",
    };

    private static readonly HashSet<string> English = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "of", "and", "to", "in", "is", "a", "an", "you", "your", "with", "for", "on", "this", "that", "it", "as", "by", "from", "are", "be", "their",
    };

    public static string? Detect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var words = text.Split([' ', '\n', '\r', '\t', ',', '.', ';', ':', '!', '?', '(', ')', '"'], StringSplitOptions.RemoveEmptyEntries);
        var portuguese = words.Count(Portuguese.Contains);
        var english = words.Count(English.Contains);
        if (portuguese == english)
        {
            return null;
        }

        return portuguese > english ? "pt-BR" : "en";
    }
}
