/*
 * Looks up affiliate programs by store ID from a list fetched over HTTP and cached in memory for
 * five minutes. GetAsync asks GetProgramsAsync for the map, which is returned as-is while fresh
 * and otherwise refetched under a one-slot semaphore, so only one caller fetches at a time. Store
 * IDs match case-insensitively.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dalsavan.Application.Affiliates;

namespace Dalsavan.Infrastructure.Backend;

internal sealed class BackendAffiliateService : IAffiliateService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    private readonly HttpClient _client = new()
    {
        BaseAddress = new Uri($"{BackendApiUrl.Resolve()}/"),
        Timeout = TimeSpan.FromSeconds(10)
    };
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyDictionary<string, AffiliateProgram>? _programs;
    private DateTimeOffset _loadedAt;

    public async Task<AffiliateProgram?> GetAsync(string storeId, CancellationToken cancellationToken = default)
    {
        var programs = await GetProgramsAsync(cancellationToken);
        // An unknown store ID yields null rather than throwing.
        return programs.GetValueOrDefault(storeId);
    }

    private async Task<IReadOnlyDictionary<string, AffiliateProgram>> GetProgramsAsync(CancellationToken cancellationToken)
    {
        if (_programs is not null && DateTimeOffset.UtcNow - _loadedAt < CacheTtl)
        {
            return _programs;
        }

        await _gate.WaitAsync(cancellationToken);
        try
        {
            // Checked again after the wait because another caller may have refreshed the cache
            // meanwhile, so its result is reused instead of fetching twice.
            if (_programs is not null && DateTimeOffset.UtcNow - _loadedAt < CacheTtl)
            {
                return _programs;
            }

            try
            {
                var response = await _client.GetFromJsonAsync<ProgramsResponse>("v1/affiliates", JsonOptions, cancellationToken);
                // Blank store IDs are dropped, and IDs differing only in case collapse to the
                // first, so "abc" then "ABC" keeps "abc"; without grouping, ToDictionary would
                // throw on the duplicate key.
                _programs = (response?.Programs ?? Array.Empty<AffiliateProgram>())
                    .Where(program => !string.IsNullOrWhiteSpace(program.StoreId))
                    .GroupBy(program => program.StoreId, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
                _loadedAt = DateTimeOffset.UtcNow;
            }
            catch
            {
                // A failed fetch keeps the previous map, or an empty one on first load, and
                // stamping the time holds off the next retry for five minutes.
                _programs ??= new Dictionary<string, AffiliateProgram>(StringComparer.OrdinalIgnoreCase);
                _loadedAt = DateTimeOffset.UtcNow;
            }

            return _programs;
        }
        finally
        {
            // Released in finally so an exception cannot leave the gate held and block later
            // callers.
            _gate.Release();
        }
    }

    private sealed record ProgramsResponse(IReadOnlyList<AffiliateProgram> Programs);
}
