using Dalsavan.Application.Providers;

namespace Dalsavan.Infrastructure.Providers;

/// <summary>
/// The registered providers in registration order. GetById returns null for an id no provider
/// has, which callers such as GameUninstallService skip.
/// </summary>
public sealed class GameProviderRegistry(IEnumerable<IGameProvider> providers) : IGameProviderRegistry
{
    public IReadOnlyList<IGameProvider> Providers { get; } = providers.ToArray();

    public IGameProvider GetById(string providerId)
        => Providers.FirstOrDefault(provider => string.Equals(provider.Info.Id, providerId, StringComparison.OrdinalIgnoreCase))!;
}
