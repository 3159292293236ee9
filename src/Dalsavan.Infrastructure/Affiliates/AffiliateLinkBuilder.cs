using Dalsavan.Application.Affiliates;

namespace Dalsavan.Infrastructure.Affiliates;

/// <summary>
/// 把廠商官網標準連結(canonical URL)依推廣商聯盟設定改寫成帶推廣碼的連結。
/// </summary>
internal static class AffiliateLinkBuilder
{
    /// <summary>把標準 URL 改寫成 program 要求的推廣連結;program 為 null 或設定不足時原樣回傳。</summary>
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

        // ----- 完整 URL 範本:{url} 換成 Uri.EscapeDataString(canonicalUrl) -----
        if (string.Equals(program.Mode, "template", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(program.UrlTemplate) || !program.UrlTemplate.Contains("{url}", StringComparison.Ordinal))
            {
                return canonicalUrl; // 設定不足(沒有 {url} 佔位):當作關閉,避免吐出壞連結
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

        // ----- 維持標準 URL,追加 / 覆寫 推廣碼參數 -----
        if (string.IsNullOrWhiteSpace(program.ParameterName) || string.IsNullOrWhiteSpace(program.ParameterValue))
        {
            return canonicalUrl; // 設定不足:當作關閉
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
