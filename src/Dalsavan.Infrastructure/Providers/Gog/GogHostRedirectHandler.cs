namespace Dalsavan.Infrastructure.Providers.Gog;

/// <summary>
/// Sends GOG's hosts to DALSAVAN_GOG_URL when it is set: https://host/path becomes
/// &lt;setting&gt;/host/path. Read on each request; without the setting requests go out unchanged.
/// </summary>
internal sealed class GogHostRedirectHandler() : DelegatingHandler(new HttpClientHandler())
{
    private static Uri Rewrite(Uri uri)
    {
        var configured = Environment.GetEnvironmentVariable("DALSAVAN_GOG_URL");
        if (string.IsNullOrWhiteSpace(configured) || uri.Scheme != Uri.UriSchemeHttps)
            return uri;
        return new Uri($"{configured.Trim().TrimEnd('/')}/{uri.Host}{uri.PathAndQuery}");
    }

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request.RequestUri is not null)
            request.RequestUri = Rewrite(request.RequestUri);
        return base.SendAsync(request, cancellationToken);
    }
}
