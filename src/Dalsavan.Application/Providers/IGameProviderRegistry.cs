/*
 * Lists the game providers and looks one up by its id.
 */
namespace Dalsavan.Application.Providers;

public interface IGameProviderRegistry
{
    IReadOnlyList<IGameProvider> Providers { get; }

    IGameProvider GetById(string providerId);
}
