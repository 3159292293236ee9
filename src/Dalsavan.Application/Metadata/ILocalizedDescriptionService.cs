/*
 * Fetches a game's description in a requested target language.
 */
using Dalsavan.Domain.Catalog;

namespace Dalsavan.Application.Metadata;

public interface ILocalizedDescriptionService
{
    Task<LocalizedDescription> GetAsync(Game game, string targetLanguage, CancellationToken cancellationToken = default);
}
