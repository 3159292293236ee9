namespace Dalsavan.Infrastructure.Backend;

/// <summary>
/// The companion backend's base address: DALSAVAN_API_URL when set, otherwise the local address
/// where the stand-in listens by default. Returned without a trailing slash; callers add it.
/// </summary>
public static class BackendApiUrl
{
    public const string Default = "http://localhost:5080";

    public static string Resolve()
    {
        var configured = Environment.GetEnvironmentVariable("DALSAVAN_API_URL");
        var url = string.IsNullOrWhiteSpace(configured) ? Default : configured.Trim();
        return url.TrimEnd('/');
    }
}
