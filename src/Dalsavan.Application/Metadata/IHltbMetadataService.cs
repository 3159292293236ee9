/*
 * Looks up HLTB times by title and optional release year; may return null.
 */
namespace Dalsavan.Application.Metadata;

public interface IHltbMetadataService
{
    Task<HltbTimes?> GetAsync(string title, int? releaseYear, CancellationToken cancellationToken = default);
}
