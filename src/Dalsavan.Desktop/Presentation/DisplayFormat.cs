/*
 * Static helpers turn domain values into display strings and Avalonia brushes for the views. Text
 * uses the shared LocalizationService's culture and resource keys, so numbers, dates and
 * upper-casing follow the current UI language. Colour helpers parse an optional colour string and
 * fall back to a fixed accent when it is blank or unparseable. They derive darker shades by
 * scaling only the RGB channels, so the shade is always opaque.
 */
using Avalonia;
using Avalonia.Media;
using Dalsavan.Desktop.Localization;

namespace Dalsavan.Desktop.Presentation;

/// <summary>Shared text and brush formatting for the views (pt-BR culture).</summary>
public static class DisplayFormat
{
    private const string DefaultAccent = "#7C5CFF";
    private static LocalizationService L => LocalizationService.Instance;

    /// <summary>Diagonal gradient from the accent colour to a dark shade of it: the cover placeholder.</summary>
    public static IBrush CoverGradient(string? color)
    {
        var accent = ParseColor(color, DefaultAccent);
        // Example: Shade at 0.25 turns a channel value of 200 into 50, so the bottom-right end is
        // a quarter of the accent's brightness.
        return Gradient(new RelativePoint(0, 0, RelativeUnit.Relative), new RelativePoint(1, 1, RelativeUnit.Relative), accent, Shade(accent, 0.25));
    }

    /// <summary>Horizontal gradient from a dark shade of the accent to near black: the hero fallback.</summary>
    public static IBrush HeroGradient(string? color)
    {
        var accent = ParseColor(color, DefaultAccent);
        return Gradient(new RelativePoint(0, 0.5, RelativeUnit.Relative), new RelativePoint(1, 0.5, RelativeUnit.Relative), Shade(accent, 0.55), Color.FromRgb(0x0B, 0x0D, 0x14));
    }

    public static IBrush Brush(string? color, string fallback) => new SolidColorBrush(ParseColor(color, fallback));

    /// <summary>First letters of the first two words (letters or digits), upper case; "?" when none.</summary>
    public static string Initials(string text)
    {
        // Null text becomes empty and so yields "?". Example: "The #1 Game" splits into The, #1
        // and Game, which gives "T1". A word with no letter or digit yields the default char and
        // is filtered out rather than taking one of the two places.
        var letters = (text ?? string.Empty)
            .Split([' ', '-', ':', '_', '.'], StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.FirstOrDefault(char.IsLetterOrDigit))
            .Where(c => c != default)
            .Take(2)
            .ToArray();
        return letters.Length == 0 ? "?" : new string(letters).ToUpper(L.Culture);
    }

    public static string Money(decimal amount, string currency)
    {
        // The code is upper-cased before matching, so "brl" also maps to R$. An unknown code is
        // shown as its upper-case self, and a null or empty code is treated as real.
        var symbol = currency?.ToUpperInvariant() switch
        {
            "BRL" => "R$",
            "USD" => "US$",
            "EUR" => "€",
            "GBP" => "£",
            null or "" => "R$",
            var other => other,
        };
        return $"{symbol} {amount.ToString("N2", L.Culture)}";
    }

    public static string Date(DateOnly? date) =>
        date is { } value ? value.ToString("d 'de' MMM 'de' yyyy", L.Culture) : L.Get("Game.NotInformed");

    public static string Platforms(IReadOnlyList<string> platforms) =>
        platforms is { Count: > 0 } ? string.Join(", ", platforms) : L.Get("Game.NotInformed");

    /// <summary>Word for a 0–100 critic score, in the bands review aggregators use.</summary>
    public static string CriticQualifier(double? score) => score switch
    {
        null => string.Empty,
        >= 90 => L.Get("Critic.Acclaimed"),
        >= 75 => L.Get("Critic.Favorable"),
        >= 50 => L.Get("Critic.Mixed"),
        _ => L.Get("Critic.Unfavorable"),
    };

    /// <summary>
    /// Null, zero or negative hours show a dash. Otherwise "0.#" drops a zero decimal: 12.04 prints
    /// as "12" and 7.5 as "7.5", with the culture's separator.
    /// </summary>
    public static string Hours(double? hours) => hours is > 0 ? L.Format("Common.Hours", hours.Value.ToString("0.#", L.Culture)) : "—";

    public static string CountLabel(int count, string singular, string plural) =>
        $"{count} {(count == 1 ? singular : plural)}";

    /// <summary>
    /// Blank or unparseable input falls back. The fallback itself goes through Color.Parse, so it
    /// must be a valid colour string or this throws.
    /// </summary>
    private static Color ParseColor(string? color, string fallback) =>
        !string.IsNullOrWhiteSpace(color) && Color.TryParse(color, out var parsed) ? parsed : Color.Parse(fallback);

    private static Color Shade(Color color, double factor) =>
        Color.FromRgb((byte)(color.R * factor), (byte)(color.G * factor), (byte)(color.B * factor));

    private static IBrush Gradient(RelativePoint start, RelativePoint end, Color from, Color to) => new LinearGradientBrush
    {
        StartPoint = start,
        EndPoint = end,
        GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
    };
}
