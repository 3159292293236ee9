namespace Dalsavan.Application.Metadata;

/// <summary>IGDB client credentials.</summary>
public sealed record IgdbCredentials(string ClientId, string ClientSecret);
