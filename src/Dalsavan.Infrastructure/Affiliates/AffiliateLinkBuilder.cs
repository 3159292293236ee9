using Dalsavan.Application.Affiliates;

namespace Dalsavan.Infrastructure.Affiliates;

/// <summary>
/// Rewrites a store's canonical URL into a link carrying the affiliate code, by the affiliate program's settings.
/// </summary>
internal static class AffiliateLinkBuilder
{
    /// <summary>Rewrites the canonical URL into the link the program asks for; returns it unchanged when the program is null or incomplete.</summary>
    public static string Apply(string canonicalUrl, AffiliateProgram? program)
    {
        if (string.IsNullOrWhiteSpace(canonicalUrl) || program is null)
        {
            return canonicalUrl;
        }

        // Only absolute http or https links are rewritten; relative, malformed or other-scheme
        // input is returned unchanged.
        if (!Uri.TryCreate(canonicalUrl, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return canonicalUrl;
        }

        // ----- Whole-URL template: {url} becomes Uri.EscapeDataString(canonicalUrl) -----
        if (string.Equals(program.Mode, "template", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(program.UrlTemplate) || !program.UrlTemplate.Contains("{url}", StringComparison.Ordinal))
            {
                return canonicalUrl; // Incomplete settings (no {url} slot): treated as off, so no broken link goes out
            }

            // The whole link is percent-escaped, so its own query and slashes stay inside one
            // template slot.
            var rewritten = program.UrlTemplate.Replace("{url}", Uri.EscapeDataString(canonicalUrl), StringComparison.Ordinal);
            // If the filled template does not parse as an absolute http(s) URL, the original link
            // is kept rather than emitting a broken one.
            return Uri.TryCreate(rewritten, UriKind.Absolute, out var templateUri)
                && (templateUri.Scheme == Uri.UriSchemeHttp || templateUri.Scheme == Uri.UriSchemeHttps)
                ? rewritten
                : canonicalUrl;
        }

        // ----- Keep the canonical URL, add or overwrite the affiliate code parameter -----
        if (string.IsNullOrWhiteSpace(program.ParameterName) || string.IsNullOrWhiteSpace(program.ParameterValue))
        {
            return canonicalUrl; // Incomplete settings: treated as off
        }

        var query = uri.Query.TrimStart('?');
        // Drops every existing pair whose escaped name matches, ignoring case, so the code appears
        // once: "a=1&ref=x" with ref=y becomes "a=1&ref=y".
        var kept = query.Split('&', StringSplitOptions.RemoveEmptyEntries)
                        .Where(part => !part.StartsWith(Uri.EscapeDataString(program.ParameterName) + "=", StringComparison.OrdinalIgnoreCase))
                        .ToList();
        // The new pair goes last, after all kept pairs in their original order.
        kept.Add($"{Uri.EscapeDataString(program.ParameterName)}={Uri.EscapeDataString(program.ParameterValue)}");

        var builder = new UriBuilder(uri) { Query = string.Join("&", kept) };
        return builder.Uri.AbsoluteUri;
    }
}
