using System.Text.Json;
using System.Text.RegularExpressions;
using Dalsavan.Application.Accounts;
using Dalsavan.Application.Providers;
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Infrastructure.Providers.Gog;

/// <summary>
/// GOG sign-in by authorization code: the user signs in on GOG's login page, which ends on the
/// redirect page with code=… in its address; that code (or the whole link) is traded for tokens at
/// GOG's token endpoint and saved.
/// </summary>
internal sealed partial class GogAccountConnector(GogApiClient client) : IProviderAccountConnector
{
    // The public client of GOG Galaxy, which every third-party GOG launcher signs in with.
    private const string ClientId = "46899977096215655";
    private const string ClientSecret = "9d85c43b1482497dbbce61f6e4aa173a433796eeae2ca8c5f6129f2dc4de46d9";
    private const string RedirectUri = "https://embed.gog.com/on_login_success?origin=client";
    private static readonly HttpClient HttpClient = new(new GogHostRedirectHandler()) { Timeout = TimeSpan.FromMinutes(1) };

    public string ProviderId => StoreIds.Gog;

    public bool SupportsTerminalFallback => false;

    public Task<ProviderLoginStartResult> BeginConnectAsync(IProgress<ProviderTaskProgress>? progress = null, CancellationToken cancellationToken = default) =>
        Task.FromResult(ProviderLoginStartResult.Ready(
            "Entre na sua conta GOG no navegador e cole aqui o código ou o link da página final.",
            new Uri($"https://auth.gog.com/auth?client_id={ClientId}&redirect_uri={Uri.EscapeDataString(RedirectUri)}&response_type=code&layout=client2")));

    public async Task<ProviderActionResult> CompleteConnectAsync(string authorizationCode, IProgress<ProviderTaskProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // A pasted redirect link carries the code in its query; a bare code is used as it is.
        var input = authorizationCode.Trim();
        var match = CodeRegex().Match(input);
        var code = match.Success ? Uri.UnescapeDataString(match.Groups[1].Value) : input;
        if (code.Length == 0)
            return new ProviderActionResult(false, "Informe o código de acesso da GOG.", ProviderId: ProviderId);

        progress?.Report(new ProviderTaskProgress("Conectando à GOG"));
        var (credentials, error) = await RequestTokenAsync(
            $"grant_type=authorization_code&code={Uri.EscapeDataString(code)}&redirect_uri={Uri.EscapeDataString(RedirectUri)}", cancellationToken);
        if (credentials is null)
            return new ProviderActionResult(false, "A GOG recusou o código de acesso.", error, ProviderId: ProviderId);

        await GogCredentialStore.SaveAsync(credentials, cancellationToken);
        var user = await client.GetUserAsync(credentials, cancellationToken);
        return new ProviderActionResult(true, user is null ? "Conta GOG conectada." : $"Conta GOG conectada: {user.Username}.", ProviderId: ProviderId);
    }

    public Task<ProviderActionResult> ConnectInTerminalAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(ProviderActionResult.NotSupported("A GOG se conecta pelo navegador, com o código de acesso."));

    /// <summary>
    /// Asks the token endpoint for tokens with the given grant (an authorization code or a refresh
    /// token); the credentials, or null with the endpoint's answer.
    /// </summary>
    internal static async Task<(GogCredentials? Credentials, string? Error)> RequestTokenAsync(string grant, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await HttpClient.GetAsync(
                $"https://auth.gog.com/token?client_id={ClientId}&client_secret={ClientSecret}&{grant}", cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                return (null, $"HTTP {(int)response.StatusCode}: {body}");

            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            var expiresIn = root.TryGetProperty("expires_in", out var expires) && expires.TryGetInt32(out var seconds) ? seconds : 3600;
            return (new GogCredentials(
                root.GetProperty("user_id").GetString()!,
                root.GetProperty("access_token").GetString()!,
                root.TryGetProperty("refresh_token", out var refresh) ? refresh.GetString() : null,
                DateTimeOffset.UtcNow.AddSeconds(expiresIn)), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return (null, ex.Message);
        }
    }

    [GeneratedRegex(@"(?:^|[?&#])code=([^&#\s]+)")]
    private static partial Regex CodeRegex();
}
